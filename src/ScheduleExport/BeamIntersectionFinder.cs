/*
 * Collects candidate elements once, then for each wall projects them onto its location line to
 * find the stretch of wall each one covers and the height of its underside. The constructor fills
 * one shared candidate list from the open document and, when enabled, from every loaded link, with
 * bounding boxes already moved into host coordinates so that all later tests compare in one space.
 * FindBeamIntersections prunes candidates with a widened plan box and a height window, and passes
 * the rest to ComputeIntersectionsForCandidate, which appends at most one distance range per
 * element. It then sorts the ranges. Edges, location curves and underside heights come from
 * SplitCandidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Modify.SplitWalls.Models;

namespace ScheduleExport
{
    /// <summary>
    /// Tìm các dầm (Structural Framing) và dầm chìm trong Toà nhà (Floor Profile) trùng chồng với tường.
    /// Hỗ trợ cả dầm trong file hiện tại và dầm trong các file Revit Link được chọn.
    /// </summary>
    public class BeamIntersectionFinder
    {
        /// <summary>
        /// Host document; also used to look up the wall's levels when the wall has no bounding box.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Read while the cache is built (which categories, whether links are scanned) and again
        /// for each wall (minimum segment length), so category and link choices are fixed once the
        /// instance exists.
        /// </summary>
        private readonly SplitWallsOptions _options;

        // Cache lưu trữ toàn bộ hình học dầm/trần/cột để không phải lấy lại từng bức tường
        private readonly List<SplitCandidate> _candidates = new List<SplitCandidate>();

        /// <summary>
        /// Builds the whole candidate cache here, so every new instance repeats the full scan of
        /// the host and all of its links.
        /// </summary>
        public BeamIntersectionFinder(Document doc, SplitWallsOptions options)
        {
            _doc = doc;
            _options = options;
            BuildCandidatesCache();
        }

        public int TotalCandidateCount => _candidates.Count;
        /// <summary>
        /// Counts the list again on every access.
        /// </summary>
        public int LinkedCandidateCount => _candidates.Count(c => c.IsFromLink);

        private void BuildCandidatesCache()
        {
            // Clearing first means a repeated build starts empty instead of adding duplicate
            // candidates.
            _candidates.Clear();

            // 1. Quét file đang mở (Revit Host)
            ScanDocument(_doc, false, Transform.Identity, _doc.Title);

            // 2. Quét các file Link (RVT/IFC)
            if (_options.IncludeLinkedModels)
            {
                // Each link instance is scanned on its own, so one linked file placed twice yields
                // two sets of candidates, each with its own transform.
                var linkInstances = new FilteredElementCollector(_doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .ToList();

                foreach (var linkInst in linkInstances)
                {
                    // An exception for one link skips only that link; the other links are still
                    // scanned.
                    try
                    {
                        Document linkDoc = linkInst.GetLinkDocument();
                        if (linkDoc == null) continue; // IFC Link có thể không load được Document

                        // The total transform maps link coordinates to host coordinates; it is
                        // stored on each candidate and later used for edges, location curves and
                        // ray casts.
                        Transform tf = linkInst.GetTotalTransform();
                        ScanDocument(linkDoc, true, tf, linkDoc.Title);
                    }
                    catch { /* Bỏ qua link lỗi */ }
                }
            }
        }

        /// <summary>
        /// Adds one candidate per non-type element of each chosen category, keeping the element,
        /// its source, its transform and its host-space bounding box; elements without a bounding
        /// box are left out.
        /// </summary>
        private void ScanDocument(Document doc, bool isLink, Transform tf, string docTitle)
        {
            // Các loại Category sẽ quét (Dầm, Sàn, Trần, Cột)
            var attemptCategories = new List<BuiltInCategory>();
            if (_options.IncludeBeams) attemptCategories.Add(BuiltInCategory.OST_StructuralFraming);
            if (_options.IncludeFloors) attemptCategories.Add(BuiltInCategory.OST_Floors);
            if (_options.IncludeRoofs) attemptCategories.Add(BuiltInCategory.OST_Roofs);
            if (_options.IncludeColumns)
            {
                // The columns option adds both the structural and the architectural column
                // categories.
                attemptCategories.Add(BuiltInCategory.OST_StructuralColumns);
                attemptCategories.Add(BuiltInCategory.OST_Columns);
            }

            foreach (var cat in attemptCategories)
            {
                // A failure inside one category ends that category, but the candidates already
                // added, including earlier ones from the same category, stay in the list.
                try
                {
                    var collector = new FilteredElementCollector(doc)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType();

                    var elements = collector.ToElements();

                    // For example OST_StructuralFraming becomes "StructuralFraming";
                    // ComputeIntersectionsForCandidate builds the same string to pick out beams.
                    string catName = cat.ToString().Replace("OST_", "");

                    foreach (var el in elements)
                    {
                        // Passing null gives the model box in the element's own document, which
                        // for a linked element is in link coordinates.
                        BoundingBoxXYZ localBb = el.get_BoundingBox(null);
                        if (localBb == null) continue;

                        // Chuyển Bounding Box sang tọa độ toàn cục (Host Coordinates)
                        BoundingBoxXYZ worldBb = TransformBoundingBox(localBb, tf);
                        if (worldBb == null) continue;

                        _candidates.Add(new SplitCandidate
                        {
                            Element = el,
                            IsFromLink = isLink,
                            DocTitle = docTitle,
                            CategoryName = catName,
                            Transform = tf,
                            WorldBoundingBox = worldBb
                        });
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns an axis-aligned box that encloses all eight transformed corners of the input
        /// box; with a null or identity transform the same box object is returned, not a copy. A
        /// rotated box comes out larger: a 2 by 1 ft plan box turned 45 degrees becomes about 2.12
        /// by 2.12 ft.
        /// </summary>
        private static BoundingBoxXYZ TransformBoundingBox(BoundingBoxXYZ bb, Transform tf)
        {
            if (bb == null) return null;
            if (tf == null || tf.IsIdentity) return bb;

            XYZ[] corners = new XYZ[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
            };

            // Seeding with the extreme values lets the first corner set every bound.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (var c in corners)
            {
                var p = tf.OfPoint(c);
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
            }

            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };
        }

        /// <summary>
        /// Quét danh sách dầm trùng chồng với một bức tường cụ thể và tính toán phạm vi [Distance1, Distance2].
        /// </summary>
        public List<BeamIntersectionInfo> FindBeamIntersections(Wall wall)
        {
            // Returns an empty list for a null wall, for a wall with no location curve, or for a
            // wall shorter than the minimum segment length; otherwise it returns one entry per
            // qualifying element, with distances in feet from the curve's first end point.
            var results = new List<BeamIntersectionInfo>();
            if (wall == null) return results;

            var locCurve = wall.Location as LocationCurve;
            if (locCurve == null || locCurve.Curve == null) return results;

            var wCurve = locCurve.Curve;
            double wallLen = wCurve.Length;

            if (wallLen < _options.MinSegmentLengthFeet) return results;

            GetWallVerticalRange(wall, out double zBottom, out double zTop);
            XYZ p1 = wCurve.GetEndPoint(0);
            XYZ p2 = wCurve.GetEndPoint(1);
            // The direction runs from end point to end point, so every projection treats the wall
            // as the straight segment between them.
            XYZ wallDir = (p2 - p1).Normalize();

            // Lấy BoundingBox của tường (Host wall bbox để cắt sơ bộ)
            BoundingBoxXYZ wallBb = wall.get_BoundingBox(null);
            double wallWidth = wall.Width;
            // Example: a 0.66 ft wide wall gives a margin of 1.33 ft on each side of the plan box.
            double expandDist = (wallWidth / 2.0) + 1.0; // mở rộng bbox 1 feet để bao trọn dầm

            // Plan box around the location line; when the wall has a bounding box, the box is
            // widened below so it covers that as well.
            double fastMinX = Math.Min(p1.X, p2.X) - expandDist;
            double fastMaxX = Math.Max(p1.X, p2.X) + expandDist;
            double fastMinY = Math.Min(p1.Y, p2.Y) - expandDist;
            double fastMaxY = Math.Max(p1.Y, p2.Y) + expandDist;

            if (wallBb != null)
            {
                fastMinX = Math.Min(fastMinX, Math.Min(wallBb.Min.X, wallBb.Max.X) - expandDist);
                fastMaxX = Math.Max(fastMaxX, Math.Max(wallBb.Min.X, wallBb.Max.X) + expandDist);
                fastMinY = Math.Min(fastMinY, Math.Min(wallBb.Min.Y, wallBb.Max.Y) - expandDist);
                fastMaxY = Math.Max(fastMaxY, Math.Max(wallBb.Min.Y, wallBb.Max.Y) + expandDist);
            }

            // Candidates are tested in cache order, and each one that passes both reject tests
            // adds at most one range to results.
            foreach (var srcInfo in _candidates)
            {
                var cBb = srcInfo.WorldBoundingBox;
                if (cBb == null) continue;

                // Quick reject: ngoài vùng bbox của bức tường
                if (cBb.Max.X < fastMinX || cBb.Min.X > fastMaxX) continue;
                if (cBb.Max.Y < fastMinY || cBb.Min.Y > fastMaxY) continue;

                // Quick reject: Z range
                // Dầm sàn phải có cao độ từ đáy tường trở lên
                if (cBb.Min.Z > zTop + 1.5) continue; // Bắt đầu quá cao
                if (cBb.Max.Z < zBottom + 0.2) continue; // Nằm dưới đáy tường

                // Tính toán cắt hình học
                ComputeIntersectionsForCandidate(srcInfo, p1, p2, wallDir, wallLen, wallWidth, zBottom, zTop, results);
            }

            // MergeOverlappingRanges only sorts by start and then end distance, so ranges from
            // different elements that overlap stay as separate entries.
            return MergeOverlappingRanges(results, wallLen);
        }

        /// <summary>
        /// Uses the wall's bounding box when it has one. Otherwise the bottom is the base level
        /// plus the base offset, and the top is the top level plus the top offset, or the bottom
        /// plus the unconnected height. Example: base level at 10 ft, offset 0 and unconnected
        /// height 12 ft give zBottom 10 and zTop 22; a missing level counts as elevation 0.
        /// </summary>
        private void GetWallVerticalRange(Wall wall, out double zBottom, out double zTop)
        {
            // Z dưới / Z trên: ưu tiên lấy theo BoundingBox của tường
            BoundingBoxXYZ wallBbox = wall.get_BoundingBox(null);
            if (wallBbox != null)
            {
                zBottom = Math.Min(wallBbox.Min.Z, wallBbox.Max.Z);
                zTop = Math.Max(wallBbox.Min.Z, wallBbox.Max.Z);
                return;
            }

            // Z dưới: Level chứa tường
            ElementId levelId = wall.LevelId;
            // When the wall reports no level, the base constraint parameter is tried instead.
            if (levelId == ElementId.InvalidElementId)
                levelId = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId() ?? ElementId.InvalidElementId;

            double baseElev = (_doc.GetElement(levelId) as Level)?.Elevation ?? 0;
            double bottomOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0;
            zBottom = baseElev + bottomOffset;

            // Z trên
            Parameter topLevelParam = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            if (topLevelParam != null && topLevelParam.AsElementId() != ElementId.InvalidElementId)
            {
                // A top constraint that does not resolve to a Level is taken as 10 ft above the
                // bottom.
                double topElev = (_doc.GetElement(topLevelParam.AsElementId()) as Level)?.Elevation ?? (zBottom + 10.0);
                double topOffset = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0;
                zTop = topElev + topOffset;
            }
            else
            {
                double unconnHeight = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 10.0;
                zTop = zBottom + unconnHeight;
            }
        }

        /// <summary>
        /// Gathers the distances along the wall where the element crosses the wall line and reduces
        /// them to one start and end range. The range is kept only if it is long enough and the
        /// element's underside at its midpoint falls inside the wall's height window.
        /// </summary>
        private void ComputeIntersectionsForCandidate(
            SplitCandidate candInfo,
            XYZ wallPt1, XYZ wallPt2, XYZ wallDir, double wallLen, double wallWidth,
            double zBottom, double zTop,
            List<BeamIntersectionInfo> results)
        {
            // Lấy các cạnh hình học của dầm
            var profiles = candInfo.GetEdgeCurves();
            // Distances in feet from wallPt1, each clamped into the range 0 to wallLen.
            var dParams = new List<double>();

            // 1. Chiếu hình học của dầm / sàn lên tường
            foreach (var curve in profiles)
            {
                XYZ a = curve.GetEndPoint(0);
                XYZ b = curve.GetEndPoint(1);

                // Edges are intersected in plan only; a vertical edge has zero plan length, so
                // TryIntersectSegments rejects it as parallel.
                if (TryIntersectSegments(wallPt1, wallPt2, a, b, out double t, out double u))
                {
                    // The tolerance in TryIntersectSegments lets t fall slightly outside 0 to 1,
                    // so the clamp keeps the distance on the wall.
                    double dist = Math.Max(0, Math.Min(wallLen, t * wallLen));
                    dParams.Add(dist);
                }
            }

            // 2. Chiếu đường trục (LocationCurve) của dầm để nội suy mặt cắt chính xác
            if (candInfo.CategoryName == BuiltInCategory.OST_StructuralFraming.ToString().Replace("OST_", ""))
            {
                // For beams, the axis crossing adds a range centred on it. Example: an axis
                // crossing at 4 ft, a beamH of 1 ft and a 30 degree angle to the wall give
                // sinTheta 0.5 and projWidth 2, so stops at 3 and 5 ft.
                var dCurve = candInfo.GetLocationCurve();
                if (dCurve != null)
                {
                    XYZ dP1 = dCurve.GetEndPoint(0);
                    XYZ dP2 = dCurve.GetEndPoint(1);

                    // Giao điểm đường trục dầm với đường tâm tường
                    if (TryIntersectSegments(wallPt1, wallPt2, dP1, dP2, out double tCenter, out double uCenter))
                    {
                        double exactCenterDist = tCenter * wallLen;

                        // Tính hướng mũi tên dầm (Local Direction)
                        XYZ dDir = (dP2 - dP1).Normalize();

                        // Góc lệch giữa trục dầm và trục tường (sin của góc)
                        double sinTheta = Math.Abs(wallDir.X * dDir.Y - wallDir.Y * dDir.X);

                        // Chiều rộng chiếu ngang của dầm lên mặt phẳng tường = H / sin(theta)
                        // Đối với dầm thẳng đứng (sinTheta=1) -> projWidth = H.
                        // Đối với dầm cắt chéo -> projWidth lớn hơn.
                        double beamH = GetBeamHeight(candInfo.Element);
                        // At or below 0.05 (nearly parallel) there is no division, which would
                        // blow up the width; beamH is used as it is.
                        double projWidth = (sinTheta > 0.05) ? (beamH / sinTheta) : beamH;

                        double midPullback = exactCenterDist - (projWidth * 0.5);
                        double midPullforward = exactCenterDist + (projWidth * 0.5);

                        // Đưa giá trị cắt tâm chính xác vào dParams
                        dParams.Add(Math.Max(0, midPullback));
                        dParams.Add(Math.Min(wallLen, midPullforward));
                    }
                }
            }

            // 3. Chuẩn hoá và cắt sạch các đoạn không phủ sóng dầm
            var mergedStops = MergeStopGroups(dParams);
            // With no crossings nothing is added, even for an element whose footprint covers the
            // whole wall line.
            if (mergedStops.Count == 0) return;

            // Nếu dầm nằm gọn bên trong (hoặc gọn 1 bên)
            if (mergedStops.Count == 1)
            {
                // One stop means the element covers the wall up to one end; the midpoints of both
                // pieces are tested, the start side first. Example: a stop at 4 ft on a 10 ft wall
                // tests points at 2 and 7 ft, and if the 2 ft point is inside, the range becomes 0
                // to 4.
                double stop = mergedStops[0];
                // Giao 1 đầu có dầm, 1 đầu là đoạn thừa của tường
                // Ta kiểm tra xem điểm giữa của đoạn tường [0, stop] có nằm trong phần tử không
                XYZ testMid1 = wallPt1 + (stop * 0.5) * wallDir;
                XYZ testMid2 = wallPt1 + ((stop + wallLen) * 0.5) * wallDir;

                if (candInfo.IsInsideBounds(testMid1))
                {
                    mergedStops.Clear();
                    mergedStops.Add(0.0);
                    mergedStops.Add(stop);
                }
                else if (candInfo.IsInsideBounds(testMid2))
                {
                    mergedStops.Clear();
                    mergedStops.Add(stop);
                    mergedStops.Add(wallLen);
                }
                else
                {
                    // Không trùng vào được bên nào -> Bỏ qua
                    return;
                }
            }
            else
            {
                // With two or more stops only the outermost are kept, so any gaps between them
                // count as covered.
                double minDist = mergedStops.Min();
                double maxDist = mergedStops.Max();

                mergedStops.Clear();
                mergedStops.Add(minDist);
                mergedStops.Add(maxDist);
            }

            // Lọc các đoạn gãy quá ngắn (< MinSegmentLength)
            if (mergedStops[1] - mergedStops[0] < _options.MinSegmentLengthFeet) return;

            // KIỂM TRA KÍCH THƯỚC DẦM TEST (Chiều cao Z)
            double sampleMid = (mergedStops[0] + mergedStops[1]) * 0.5;
            // The underside is sampled at the middle of the range, at the wall line's plan
            // position.
            XYZ samplePt = wallPt1 + sampleMid * wallDir;

            // GetSurfaceHeight returns the lowest ray hit on the element at that plan point or its
            // box bottom; only a null result falls through to the box bottom or zTop here.
            double? beamBottomZ = candInfo.GetSurfaceHeight(samplePt, zBottom, zTop);
            double soffitZ = beamBottomZ ?? (candInfo.WorldBoundingBox != null ? candInfo.WorldBoundingBox.Min.Z : zTop);

            // Nếu dầm nằm cao hơn đỉnh tường hoặc dưới đáy tường -> Bỏ qua
            if (soffitZ > zTop + 0.5) return;
            if (soffitZ < zBottom + 0.2) return;

            // Start and end are distances along this wall from its first end point; SoffitZ is in
            // host coordinates.
            results.Add(new BeamIntersectionInfo
            {
                Element = candInfo.Element,
                IsFromLink = candInfo.IsFromLink,
                SourceDocName = candInfo.DocTitle,
                CategoryName = candInfo.CategoryName,
                StartDistance = mergedStops[0],
                EndDistance = mergedStops[1],
                SoffitZ = soffitZ
            });
        }

        /// <summary>
        /// Giao điểm toán học của 2 đoạn thẳng 2D (X, Y). t, u in [0.0, 1.0].
        /// </summary>
        public static bool TryIntersectSegments(XYZ p1, XYZ p2, XYZ p3, XYZ p4, out double t, out double u)
        {
            // Solves p1 + t(p2 - p1) = p3 + u(p4 - p3) in X and Y with 2D cross products, ignoring
            // Z. Example: a wall from (0,0) to (10,0) and an edge from (4,-1) to (4,1) give cross
            // 20, t 0.4 and u 0.5, so the crossing is 4 ft along the wall. When the lines are not
            // parallel, t and u are set even if the method returns false.
            t = 0.0; u = 0.0;
            double d1x = p2.X - p1.X;
            double d1y = p2.Y - p1.Y;
            double d2x = p4.X - p3.X;
            double d2y = p4.Y - p3.Y;

            double cross = d1x * d2y - d1y * d2x;
            // Parallel lines or a zero-length segment give a near-zero cross product; the method
            // returns false with t and u left at zero.
            if (Math.Abs(cross) < 1e-8)
                return false; // Song song

            double dx = p1.X - p3.X;
            double dy = p1.Y - p3.Y;

            t = (d2x * dy - d2y * dx) / cross;
            u = (d1x * dy - d1y * dx) / cross;

            // The 0.0001 margin accepts crossings at or just past an end point, such as an edge
            // that only touches the wall line.
            return t >= -0.0001 && t <= 1.0001 && u >= -0.0001 && u <= 1.0001;
        }

        /// <summary>
        /// Sorts the values and keeps each one that is not within 0.05 ft of a value already kept.
        /// Example: 3.00, 3.02 and 5.00 become 3.00 and 5.00. Because each value is compared with
        /// the kept values, the chain 3.00, 3.04, 3.08 keeps 3.00 and 3.08.
        /// </summary>
        private static List<double> MergeStopGroups(List<double> values)
        {
            var result = new List<double>();
            if (values == null || values.Count == 0) return result;

            // Gộp điểm giao cắt sát nhau (dung sai 0.05 feet)
            foreach (var v in values.OrderBy(v => v))
            {
                bool exists = result.Any(m => Math.Abs(m - v) < 0.05);
                if (!exists) result.Add(v);
            }

            return result;
        }

        private List<BeamIntersectionInfo> MergeOverlappingRanges(List<BeamIntersectionInfo> list, double wallLen)
        {
            // A null or empty input is returned as the same reference.
            if (list == null || list.Count == 0) return list;

            return list.OrderBy(x => x.StartDistance).ThenBy(x => x.EndDistance).ToList();
        }

        /// <summary>
        /// Checks the instance for "h", "H", "Height" or the section height, then checks its type.
        /// Because of ??, the first parameter that exists is the only one tried, even if its value
        /// fails the 0.1 ft check. Exceptions and misses fall through to the default.
        /// </summary>
        private double GetBeamHeight(Element e)
        {
            try
            {
                Parameter p = e.LookupParameter("h") ?? e.LookupParameter("H") ?? e.LookupParameter("Height") ?? e.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT);
                if (p != null && p.HasValue && p.AsDouble() > 0.1) return p.AsDouble();

                if (e is FamilyInstance fi && fi.Symbol != null)
                {
                    Parameter ps = fi.Symbol.LookupParameter("h") ?? fi.Symbol.LookupParameter("H") ?? fi.Symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT);
                    if (ps != null && ps.HasValue && ps.AsDouble() > 0.1)
                        return ps.AsDouble();
                }
            }
            catch { }

            // The value is in feet, Revit's internal length unit.
            return 0.9842519685039369; // Mặc định 300mm (dầm bê tông phổ biến)
        }
    }
}
