/*
 * Turns each selected room's finish boundary into closed rings of offset walls, one ring per
 * finish layer, each ring set further inward by the widths of the layers before it.
 * CreateWallsForRooms drives the whole run inside one transaction. ExtractSegmentsFromLoop turns
 * boundary segments into edges that know their inward side. CalculateProxyLoopCurves offsets those
 * edges and trims neighbours to shared corner points found by CalculateIntersectionPoint, and
 * InheritConstraintsSmart then sets each new wall's base and top. Walls made against a host wall
 * are collected and, after commit, JoinLayerChain joins them in a second transaction, while every
 * step writes to the shared ReportLog.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalroLix.WallFinish.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Licensing
{
    /// <summary>
    /// Xử lý logic dựng tường từ Room dựa trên cấu hình FinishLayerModel.
    /// Phiên bản "Single Closed Chain" - xử lý giao cắt các bức tường liền kề (chữ V/chữ X).
    /// </summary>
    public class WallFinishGenerator
    {
        private readonly Document _doc;
        /// <summary>
        /// Read throughout the run: custom levels and offsets, which constraints to copy,
        /// linked-model handling, automatic joining and single-layer mode.
        /// </summary>
        private readonly WallFinishSettings _config;
        private readonly ReportLog _logger;

        public WallFinishGenerator(Document doc, WallFinishSettings config, ReportLog logger)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // A missing logger is replaced by a fresh one, so the generator never has to
            // null-check _logger.
            _logger = logger ?? new ReportLog();
        }

        #region API Chính (Public Methods)

        /// <summary>
        /// Xử lý và dựng tường cho danh sách các Room đã chọn.
        /// </summary>
        public void CreateWallsForRooms(List<Room> rooms, List<FinishLayerModel> layers)
        {
            // Returns before any transaction is opened when either list is null or empty, so
            // nothing is created or logged.
            if (rooms == null || rooms.Count == 0 || layers == null || layers.Count == 0)
                return;

            // Filled only for walls that have a host wall and only when automatic joining is on;
            // it is consumed after the creation transaction commits.
            var newWallsToJoin = new List<CreatedWallRecord>();

            using (Transaction t = new Transaction(_doc, "Generate Wall From Room"))
            {
                t.Start();

                // The Finish location makes the boundary follow the room-side faces of the
                // bounding walls, so every offset starts from the visible face.
                SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions
                {
                    SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
                };

                int totalWallsCreated = 0;

                foreach (Room room in rooms)
                {
                    // Deleted, unplaced or zero-area rooms are skipped without any report entry.
                    if (room == null || !room.IsValidObject || room.Area <= 0)
                        continue;

                    _logger.AppendRoomEntry(room.Name, room.Number);

                    IList<IList<BoundarySegment>> segmentLoops = room.GetBoundarySegments(options);

                    if (segmentLoops == null || segmentLoops.Count == 0)
                    {
                        _logger.AppendSection("Room has no valid boundary segments.");
                        continue;
                    }

                    int roomWallsCount = 0;
                    // One id is shared by every wall this room produces, across all loops and
                    // layers, and is stored with each wall's finish data.
                    string generatedWallGroupId = Guid.NewGuid().ToString();
                    // If the room's own level can't be resolved, the first level found in the
                    // model is used instead.
                    Level level = _doc.GetElement(room.LevelId) as Level;
                    if (level == null)
                        level = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();

                    if (level == null)
                    {
                        _logger.AppendError($"Could not find a valid Level for Room {room.Number}.");
                        continue;
                    }

                    // Xử lý từng chuỗi biên (thường là 1 chuỗi khép kín)
                    foreach (var loop in segmentLoops.Where(l => l != null && l.Count > 0))
                    {
                        // Loops whose segments are all filtered out produce no walls and are
                        // skipped.
                        var loopSegments = ExtractSegmentsFromLoop(room, loop);
                        if (loopSegments.Count == 0) continue;

                        // Dựng layer liên tiếp
                        double accumulatedOffset = 0;

                        // accumulatedOffset restarts at zero for each loop, and each layer's
                        // centre line sits half its width beyond the earlier layers. Example:
                        // widths 0.05 and 0.1 give centre offsets 0.025 and 0.05 + 0.05 = 0.1.
                        foreach (var layer in layers)
                        {
                            WallType layerWallType = _doc.GetElement(layer.WallTypeId) as WallType;
                            // A layer whose wall type no longer resolves adds no width, so the
                            // next layer moves inward into its place.
                            if (layerWallType == null) continue;

                            double layerWidth = layerWallType.Width;
                            double centerOffset = accumulatedOffset + (layerWidth / 2.0);

                            // 1. Tính toán hình học vòng khép kín (Single Closed Chain)
                            List<Curve> newCurves = CalculateProxyLoopCurves(loopSegments, centerOffset);

                            var layerNewWalls = new List<CreatedWallRecord>();

                            // 2. Tạo Tường & Thừa hưởng Constraints
                            for (int i = 0; i < loopSegments.Count; i++)
                            {
                                var segInfo = loopSegments[i];
                                // newCurves has exactly one entry per edge in the same order, so
                                // index i pairs each offset curve with its source edge.
                                var newCurve = newCurves[i];

                                // Skips curves that a deep offset has shrunk below Revit's
                                // short-curve tolerance, typically short edges squeezed between
                                // two corners.
                                if (newCurve == null || newCurve.Length < _doc.Application.ShortCurveTolerance)
                                    continue; // Bỏ qua nếu giao cắt quá lố

                                // Walls are created non-structural, unflipped, 10 ft high with
                                // zero offset; InheritConstraintsSmart overwrites base and top
                                // afterwards where the settings allow.
                                Wall newWall = Wall.Create(_doc, newCurve, layerWallType.Id, level.Id, 10.0, 0.0, false, false);

                                if (newWall != null)
                                {
                                    // THIẾT LẬP JOIN ĐỂ KẾT NỐI LIỀN MẠCH
                                    try
                                    {
                                        // Sets the location line to the wall centerline, which
                                        // matches the centre offset used for the curve, so the
                                        // layer's faces fall at accumulatedOffset and
                                        // accumulatedOffset plus its width.
                                        Parameter joinParam = newWall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
                                        if (joinParam != null && !joinParam.IsReadOnly)
                                            joinParam.Set(0); // 0: Wall Centerline
                                    }
                                    catch { }
                                    // Failures here are swallowed so that one wall's join setting
                                    // can't abort the whole transaction.
                                    try { WallUtils.AllowWallJoinAtEnd(newWall, 0); WallUtils.AllowWallJoinAtEnd(newWall, 1); } catch { }

                                    // THỪA HƯỞNG CONSTRAINTS
                                    InheritConstraintsSmart(newWall, segInfo.ParentWall, segInfo.ParentElement, level);

                                    // ParentWall is null for edges bounded by columns or other
                                    // non-wall elements, and it is passed through as is.
                                    WallFinishStorage.SaveFinishData(newWall, segInfo.ParentWall, room, layer.Order.GetValueOrDefault(), layer.WallType, generatedWallGroupId);

                                    var record = new CreatedWallRecord
                                    {
                                        ParentWall = segInfo.ParentWall,
                                        NewWall = newWall,
                                        LayerIndex = layer.Order.GetValueOrDefault(),
                                        SourceEdge = segInfo
                                    };
                                    layerNewWalls.Add(record);
                                    if (segInfo.ParentWall != null && _config.JoinNewWallsAutomatically)
                                        newWallsToJoin.Add(record);

                                    roomWallsCount++;
                                    totalWallsCreated++;
                                }
                            }

                            // The width is added only after this layer's walls are made, so the
                            // next layer starts at this layer's inner face. In Add New Layer mode
                            // the loop stops after the first layer that resolves.
                            accumulatedOffset += layerWidth;

                            // Nếu Chế độ Add New Layer -> Dừng sau Layer đầu tiên.
                            if (_config.IsAddNewLayer)
                                break;
                        }
                    }

                    // A room that produced no walls gets a section entry instead of a count.
                    if (roomWallsCount > 0)
                        _logger.AppendCount(roomWallsCount);
                    else
                        _logger.AppendSection(Resources2.Messages.fwl());
                }

                // Committing first means the joins run in their own transaction over walls that
                // already exist in the model.
                t.Commit();

                if (_config.JoinNewWallsAutomatically && newWallsToJoin.Count > 0)
                {
                    JoinLayerChain(newWallsToJoin);
                }
            }
        }

        #endregion
        #region Helper Methods & Models

        /// <summary>
        /// Links a new wall to the host wall it was offset from and to its layer order;
        /// JoinLayerChain groups and sorts these records.
        /// </summary>
        private class CreatedWallRecord
        {
            public Wall ParentWall { get; set; }
            public Wall NewWall { get; set; }
            public int LayerIndex { get; set; }
            public RoomBoundaryEdge SourceEdge { get; set; }
        }

        /// <summary>
        /// One usable boundary edge: its curve and bounding element, the unit direction from start
        /// to end point, and the horizontal normal that points into the room.
        /// </summary>
        private class RoomBoundaryEdge
        {
            public BoundarySegment Segment { get; set; }
            public Wall ParentWall { get; set; }
            public Element ParentElement { get; set; }
            public Curve OriginalCurve { get; set; }
            public XYZ InwardNormal { get; set; }
            public XYZ Direction { get; set; }
            public XYZ StartPoint { get; set; }
            public XYZ EndPoint { get; set; }
        }

        /// <summary>
        /// Keeps walls, structural columns, linked elements and segments whose element can't be
        /// resolved. Other bounding elements and near-zero curves are dropped. The inward side is
        /// found by probing 0.05 ft off the curve midpoint along one perpendicular: if that point
        /// is in the room, that perpendicular is inward, otherwise the opposite one is.
        /// </summary>
        private List<RoomBoundaryEdge> ExtractSegmentsFromLoop(Room room, IList<BoundarySegment> loop)
        {
            var infos = new List<RoomBoundaryEdge>();

            foreach (var seg in loop)
            {
                if (seg == null) continue;

                Element boundingElem = _doc.GetElement(seg.ElementId);
                if (_config.IncludeLinkedModels && boundingElem is RevitLinkInstance linkInst && seg.LinkElementId != ElementId.InvalidElementId)
                    boundingElem = linkInst.GetLinkDocument()?.GetElement(seg.LinkElementId) ?? boundingElem;
                Wall parentWall = boundingElem as Wall;

                bool isLinked = false;
                if (_config.IncludeLinkedModels && boundingElem != null)
                {
                    // This is only evaluated when linked models are enabled, so otherwise a linked
                    // element never counts as linked here.
                    isLinked = (boundingElem.Document != _doc);
                }

                bool isStructuralColumn = IsStructuralColumn(boundingElem);

                // A null element passes this test, so segments with an unresolved element still
                // get walls.
                if (parentWall == null && !isStructuralColumn && !isLinked && boundingElem != null && !(boundingElem is Wall))
                {
                    continue;
                }

                Curve baseCurve = seg.GetCurve();
                if (baseCurve == null || baseCurve.Length < _doc.Application.ShortCurveTolerance)
                    continue;

                XYZ pA = baseCurve.GetEndPoint(0);
                XYZ pB = baseCurve.GetEndPoint(1);

                // The direction uses the chord between the endpoints, so for an arc it is the
                // straight start-to-end direction rather than a tangent.
                XYZ segDirection = (pB - pA).Normalize();
                // The direction rotated by +90 and −90 degrees in plan gives the two candidate
                // normals, with Z dropped.
                XYZ perpDir1 = new XYZ(-segDirection.Y, segDirection.X, 0).Normalize();
                XYZ perpDir2 = new XYZ(segDirection.Y, -segDirection.X, 0).Normalize();

                XYZ midpoint = baseCurve.Evaluate(0.5, true);
                XYZ testPoint = midpoint + perpDir1 * 0.05;

                // Example: for an edge running along +X, perpDir1 is +Y, and if the point 0.05
                // above the midpoint lies in the room, +Y becomes the inward normal.
                XYZ inwardNormal = room.IsPointInRoom(testPoint) ? perpDir1 : perpDir2;

                infos.Add(new RoomBoundaryEdge
                {
                    Segment = seg,
                    ParentWall = parentWall,
                    ParentElement = boundingElem,
                    OriginalCurve = baseCurve,
                    InwardNormal = inwardNormal,
                    Direction = segDirection,
                    StartPoint = pA,
                    EndPoint = pB
                });
            }

            return infos;
        }

        /// <summary>
        /// Offsets the whole loop by offsetDist and gives each pair of consecutive edges one shared
        /// corner point, so adjacent new walls meet end to end. A single-edge loop is simply
        /// translated. One curve is returned per edge, in the same order.
        /// </summary>
        private List<Curve> CalculateProxyLoopCurves(List<RoomBoundaryEdge> loopSegments, double offsetDist)
        {
            int N = loopSegments.Count;
            List<Curve> newCurves = new List<Curve>(N);
            if (N == 0) return newCurves;

            if (N == 1)
            {
                var seg = loopSegments[0];
                Transform t = Transform.CreateTranslation(seg.InwardNormal * offsetDist);
                newCurves.Add(seg.OriginalCurve.CreateTransformed(t));
                return newCurves;
            }

            // NewEndpoints[i] holds edge i's new start, which it shares with edge i−1;
            // NewStarts[i] holds its new end, shared with edge i+1.
            XYZ[] NewEndpoints = new XYZ[N]; // Nối với segment [i-1]
            XYZ[] NewStarts = new XYZ[N];    // Nối với segment [i+1]

            for (int i = 0; i < N; i++)
            {
                var protoA = loopSegments[i];
                var protoB = loopSegments[(i + 1) % N];
                // The modulo wraps the last edge to the first and closes the chain. Example: with
                // N = 4, the corner of edges 3 and 0 becomes edge 3's end and edge 0's start.
                if (protoA.EndPoint.DistanceTo(protoB.StartPoint) > _doc.Application.ShortCurveTolerance)
                {
                    NewStarts[i] = protoA.EndPoint + protoA.InwardNormal * offsetDist;
                    NewEndpoints[(i + 1) % N] = protoB.StartPoint + protoB.InwardNormal * offsetDist;
                    continue;
                }
                XYZ iPt = CalculateIntersectionPoint(protoA, protoB, offsetDist);

                NewStarts[i] = iPt;
                NewEndpoints[(i + 1) % N] = iPt;
            }

            for (int i = 0; i < N; i++)
            {
                var seg = loopSegments[i];
                XYZ iStart = NewEndpoints[i];
                XYZ iEnd = NewStarts[i];

                // If a corner is missing or the span collapses, the original curve is translated
                // instead; that curve is not trimmed to its neighbours.
                if (iStart == null || iEnd == null || iStart.DistanceTo(iEnd) < _doc.Application.ShortCurveTolerance)
                {
                    // Tường quá ngắn -> Transform thẳng
                    Transform t = Transform.CreateTranslation(seg.InwardNormal * offsetDist);
                    newCurves.Add(seg.OriginalCurve.CreateTransformed(t));
                    continue;
                }

                if (seg.OriginalCurve is Line)
                {
                    // Line offset qua các điểm giao
                    newCurves.Add(Line.CreateBound(iStart, iEnd));
                }
                else if (seg.OriginalCurve is Arc arc)
                {
                    // Arc offset tương đối: Bám mid-point hướng InwardNormal
                    try
                    {
                        // The arc is rebuilt through both corners and its midpoint, shifted along
                        // the chord normal, so its radius changes with the offset. If Arc.Create
                        // throws, for example on collinear points, the plain translation is used.
                        XYZ origMid = arc.Evaluate(0.5, true);
                        XYZ newMidPt = origMid + seg.InwardNormal * offsetDist;
                        newCurves.Add(Arc.Create(iStart, iEnd, newMidPt));
                    }
                    catch
                    {
                        Transform t = Transform.CreateTranslation(seg.InwardNormal * offsetDist);
                        newCurves.Add(seg.OriginalCurve.CreateTransformed(t));
                    }
                }
                else
                {
                    // Spline phức tạp -> Offset cứng
                    Transform t = Transform.CreateTranslation(seg.InwardNormal * offsetDist);
                    // Other curve types are translated whole, without being trimmed to the
                    // corners.
                    newCurves.Add(seg.OriginalCurve.CreateTransformed(t));
                }
            }

            return newCurves;
        }

        /// <summary>
        /// Intersects the two offset edges as infinite plan lines, solving pA + t·d1 = pB + s·d2
        /// with a 2D cross product. Example: A runs along +X to (10,0) with normal +Y, B runs along
        /// +Y from there with normal −X, offset 0.5: pA_offset (10,0.5), pB_offset (9.5,0), cross
        /// 1, dx −0.5, dy −0.5, t = −0.5, corner (9.5,0.5).
        /// </summary>
        private XYZ CalculateIntersectionPoint(RoomBoundaryEdge protoA, RoomBoundaryEdge protoB, double offsetDist)
        {
            XYZ pA_offset = protoA.EndPoint + (protoA.InwardNormal * offsetDist);
            XYZ pB_offset = protoB.StartPoint + (protoB.InwardNormal * offsetDist);

            XYZ d1 = new XYZ(protoA.Direction.X, protoA.Direction.Y, 0).Normalize();
            XYZ d2 = new XYZ(protoB.Direction.X, protoB.Direction.Y, 0).Normalize();

            double cross = (d1.X * d2.Y - d1.Y * d2.X);
            // Nearly parallel edges (|cross| < 0.0001), such as a straight run split in two, have
            // no usable intersection, so the midpoint of the two offset ends is returned.
            if (Math.Abs(cross) < 0.0001)
            {
                // Song Song
                return (pA_offset + pB_offset) * 0.5;
            }

            double dx = pB_offset.X - pA_offset.X;
            double dy = pB_offset.Y - pA_offset.Y;

            double t = (dx * d2.Y - dy * d2.X) / cross;

            // Only X and Y come from the intersection; Z is the mean of the two original endpoint
            // heights.
            XYZ intersection = new XYZ(
                pA_offset.X + t * d1.X,
                pA_offset.Y + t * d1.Y,
                (protoA.EndPoint.Z + protoB.StartPoint.Z) * 0.5
            );

            XYZ originalMid = (protoA.EndPoint + protoB.StartPoint) * 0.5;
            // Example: an offset of 0.25 gives a limit of 2 ft, and an offset of 1 gives 4 ft.
            double maxAllowedDeviation = Math.Max(2.0, offsetDist * 4.0);

            // Kiểm tra bất thường (Fallback nếu quá lệch)
            if (intersection.DistanceTo(originalMid) > maxAllowedDeviation)
            {
                return (pA_offset + pB_offset) * 0.5;
            }

            return intersection;
        }

        /// <summary>
        /// Custom levels take over completely. Otherwise constraints are copied from a host wall in
        /// this document, or taken from a bounding family instance such as a column or linked
        /// element. When none of these applies, the wall keeps its creation level and 10 ft height.
        /// </summary>
        private void InheritConstraintsSmart(Wall newWall, Wall oldWall, Element boundingElem, Level fallbackLevel)
        {
            // ---  CASE 1: MANUAL SELECTION OVERRIDES ---
            if (_config.IsCustomConstraints)
            {
                // Each custom level is applied only if its id resolves to a Level, and its offset
                // is written only together with that level.
                if (_config.CustomBaseLevelId.HasValue)
                {
                    Level bLevel = _doc.GetElement(new ElementId((long)_config.CustomBaseLevelId.Value)) as Level;
                    if (bLevel != null)
                    {
                        newWall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.Set(bLevel.Id);
                        newWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.Set(_config.BaseOffset);
                    }
                }

                if (_config.CustomTopLevelId.HasValue)
                {
                    Level tLevel = _doc.GetElement(new ElementId((long)_config.CustomTopLevelId.Value)) as Level;
                    if (tLevel != null)
                    {
                        newWall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(tLevel.Id);
                        newWall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(_config.TopOffset);
                    }
                }
                // In custom mode the host wall's constraints are never consulted.
                return;
            }

            // --- CASE 2: AUTOMATIC INHERITANCE ---
            if (oldWall != null && oldWall.Document == _doc)
            {
                // A host wall from a linked document falls through to the family-instance branch
                // below.
                if (_config.CopyBaseConstraint)
                {
                    Parameter pBaseType = oldWall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                    Parameter pBaseOff = oldWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);

                    // An invalid base level id is skipped, but the base offset is still copied.
                    if (pBaseType != null && pBaseType.AsElementId() != ElementId.InvalidElementId)
                    {
                        newWall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.Set(pBaseType.AsElementId());
                    }
                    if (pBaseOff != null) newWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.Set(pBaseOff.AsDouble());
                }

                if (_config.CopyTopConstraint)
                {
                    Parameter pTopType = oldWall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                    Parameter pTopOff = oldWall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                    Parameter pUConn = oldWall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);

                    // A host with a top level passes on its level and top offset; a host without
                    // one passes on only its unconnected height.
                    if (pTopType != null && pTopType.AsElementId() != ElementId.InvalidElementId)
                    {
                        newWall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(pTopType.AsElementId());

                        if (pTopOff != null)
                            newWall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(pTopOff.AsDouble());
                    }
                    else if (pUConn != null)
                    {
                        newWall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(pUConn.AsDouble());
                    }
                }
            }
            else
            {
                // Dữ liệu từ Linked Model hoặc Cột kết cấu
                FamilyInstance linkedFI = boundingElem as FamilyInstance;
                // Elements that are not family instances leave the new wall with its creation
                // settings.
                if (linkedFI != null)
                {
                    if (_config.CopyBaseConstraint)
                    {
                        Level bLvl = _doc.GetElement(linkedFI.LevelId) as Level ?? fallbackLevel;
                        if (bLvl != null)
                            newWall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.Set(bLvl.Id);

                        // Base Offset từ Family Instance
                        Parameter pBaseOff = linkedFI.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                        if (pBaseOff != null) newWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.Set(pBaseOff.AsDouble());
                    }

                    if (_config.CopyTopConstraint)
                    {
                        // The height is the vertical extent of the instance's model bounding box
                        // (null view) and is set as the unconnected height.
                        BoundingBoxXYZ bounds = linkedFI.get_BoundingBox(null);
                        if (bounds != null)
                        {
                            double unconnectedHeight = bounds.Max.Z - bounds.Min.Z;
                            if (unconnectedHeight > 0)
                                newWall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(unconnectedHeight);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs in its own transaction. It first joins each new wall to its host, then joins
        /// successive layers built against the same host in layer order. Each failed join is logged
        /// and skipped.
        /// </summary>
        private void JoinLayerChain(List<CreatedWallRecord> chainWalls)
        {
            using (Transaction t = new Transaction(_doc, "Join Room Walls"))
            {
                t.Start();

                foreach (var pair in chainWalls)
                {
                    if (pair.ParentWall == null || pair.NewWall == null) continue;
                    if (!pair.ParentWall.IsValidObject || !pair.NewWall.IsValidObject) continue;
                    // Hosts from linked documents are skipped here.
                    if (pair.ParentWall.Document != _doc) continue;

                    try
                    {
                        if (!JoinGeometryUtils.AreElementsJoined(_doc, pair.ParentWall, pair.NewWall))
                        {
                            JoinGeometryUtils.JoinGeometry(_doc, pair.ParentWall, pair.NewWall);
                        }
                    }
                    catch (Exception ex) { _logger.AppendError("Join Target: " + ex.Message); }
                }

                // Records are grouped by the boundary edge they were offset from, so every layer
                // built against one edge of one room lands in the same group.
                var generatedChains = chainWalls
                    .Where(w => w.ParentWall != null)
                    .GroupBy(w => w.SourceEdge)
                    .ToList();

                foreach (var cGroup in generatedChains)
                {
                    // Neighbours in the sorted order are joined pairwise. Example: layer orders 1,
                    // 2, 3 give the joins 1–2 and 2–3.
                    var sortedGroup = cGroup.OrderBy(w => w.LayerIndex).ToList();
                    for (int i = 0; i < sortedGroup.Count - 1; i++)
                    {
                        Wall currentWall = sortedGroup[i].NewWall;
                        Wall nextWall = sortedGroup[i + 1].NewWall;

                        if (currentWall == null || nextWall == null || !currentWall.IsValidObject || !nextWall.IsValidObject)
                            continue;

                        try
                        {
                            if (!JoinGeometryUtils.AreElementsJoined(_doc, currentWall, nextWall))
                            {
                                JoinGeometryUtils.JoinGeometry(_doc, currentWall, nextWall);
                            }
                        }
                        catch (Exception ex) { _logger.AppendError("Join Layer: " + ex.Message); }
                    }
                }
                t.Commit();
            }
        }

        /// <summary>
        /// True only for family instances whose symbol category, compared through
        /// ElementIdConverter.GetIntegerValue, equals the structural columns built-in category; null and every
        /// other element give false.
        /// </summary>
        private static bool IsStructuralColumn(Element elem)
        {
            FamilyInstance fi = elem as FamilyInstance;
            if (fi != null && fi.Symbol != null && fi.Symbol.Category != null)
            {
                return ElementIdConverter.GetIntegerValue(fi.Symbol.Category.Id) == (int)BuiltInCategory.OST_StructuralColumns;
            }
            return false;
        }

        #endregion
    }
}
