/*
 * Computes the geometry for even spacing: a center point for each element, a straight axis fitted
 * through those centers, and a move vector for each element along that axis. The service calls
 * GetElementCenter for every candidate element. It passes the collected centers to
 * ComputeDistributionAxis, then hands the items and the resulting axis to DistributeEvenly. That
 * call writes ProjectedDistance, IsFixed, MoveVector and TargetCenter onto each item, and
 * TotalSpan onto the axis. The methods keep no state of their own, so all results travel through
 * those shared model objects.
 */
using Autodesk.Revit.DB;
using RalroLix.Modify.SmartCenter.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleExport
{
    /// <summary>
    /// Các utility (tiện ích) dùng chung cho chức năng tính tâm.
    /// - GetElementCenter: lấy tâm của element (ưu tiên BoundingBox, nếu thất bại thì theo Location).
    /// - ComputeDistributionAxis: dự đoán trục phân bố của tâm 2D.
    /// - DistributeEvenly: chiếu các tâm lên trục phân bố và chia đều theo khoảng cách.
    /// </summary>
    public static class DistributionMath
    {
        private const double Epsilon = 0.000001;

        private const double AxisSnapThreshold = 0.9995;

        /// <summary>
        /// Lấy tâm của element (phương thức GetElementCenter)
        /// Ưu tiên bounding box; nếu không có giá trị hợp lệ thì mới fallback sang location.
        /// </summary>
        /// <param name="element">Element cần lấy tâm.</param>
        /// <param name="view">View dùng để lấy bounding box khi bounding box của model không có.</param>
        /// <returns>Tâm của element, hoặc null nếu không xác định được.</returns>
        public static XYZ GetElementCenter(Element element, View view)
        {
            // A null element yields null, which the caller treats as an element whose center
            // cannot be found.
            if (element == null)
            {
                return null;
            }
            // Passing null asks for the model-space box, and its midpoint is the 3D center; for
            // example, Min (0,0,0) and Max (4,2,10) give (2,1,5).
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            if (box != null && box.Min != null && box.Max != null)
            {
                return (box.Min + box.Max) * 0.5;
            }
            // Some elements only report a box within a particular view, so the given view is tried
            // second, before falling back to location data.
            if (view != null)
            {
                box = element.get_BoundingBox(view);
                if (box != null && box.Min != null && box.Max != null)
                {
                    return (box.Min + box.Max) * 0.5;
                }
            }
            LocationPoint locationPoint = element.Location as LocationPoint;
            if (locationPoint != null && locationPoint.Point != null)
            {
                return locationPoint.Point;
            }
            LocationCurve locationCurve = element.Location as LocationCurve;
            if (locationCurve != null && locationCurve.Curve != null)
            {
                // Normalized parameter 0.5 is the middle of the curve's parameter range, so a
                // straight wall from (0,0,0) to (10,0,0) gives (5,0,0).
                return locationCurve.Curve.Evaluate(0.5, normalized: true);
            }
            return null;
        }

        /// <summary>
        /// Dự đoán trục phân bố dựa trên tâm 2D các phần tử.
        /// - <= 1 tâm: fallback ngang tại tâm đầu tiên.
        /// - 2 tâm: dùng trực tiếp hướng nối 2 tâm (có chuẩn hóa về ngang/đứng nếu rất gần).
        /// - >= 3 tâm: dùng PCA 2D và eigenvector lớn nhất để lấy trục dàn trải tốt nhất.
        /// - Sau đó normalize sign để hướng ổn định (ưu tiên +X trước, rồi mới +Y).
        /// </summary>
        public static DistributionAxis ComputeDistributionAxis(IList<XYZ> centers, View view)
        {
            // With fewer than two centers no direction can be fitted, so a horizontal axis is
            // returned through the first center, or through the origin when the list is null or
            // empty.
            if (centers == null || centers.Count < 2)
            {
                DistributionAxis fallbackAxis = new DistributionAxis();
                XYZ firstCenter = ((centers != null) ? centers.FirstOrDefault() : null);
                if (firstCenter == null)
                {
                    firstCenter = XYZ.Zero;
                }
                fallbackAxis.Origin = firstCenter;
                fallbackAxis.Direction = XYZ.BasisX;
                fallbackAxis.AxisType = DistributionAxisType.Horizontal;
                fallbackAxis.AngleDegrees = 0.0;
                return fallbackAxis;
            }
            // The centroid becomes the axis origin, and the sums below are unnormalized covariance
            // terms about it; dividing by count is not needed because only ratios and directions
            // are used.
            int count = centers.Count;
            double sumX = 0.0;
            double sumY = 0.0;
            double sumZ = 0.0;
            foreach (XYZ center in centers)
            {
                sumX += center.X;
                sumY += center.Y;
                sumZ += center.Z;
            }
            XYZ centroid = new XYZ(sumX / count, sumY / count, sumZ / count);
            double sxx = 0.0;
            double syy = 0.0;
            double szz = 0.0;
            double sxy = 0.0;
            double sxz = 0.0;
            double syz = 0.0;
            foreach (XYZ center in centers)
            {
                double dx = center.X - centroid.X;
                double dy = center.Y - centroid.Y;
                double dz = center.Z - centroid.Z;
                sxx += dx * dx;
                syy += dy * dy;
                szz += dz * dz;
                sxy += dx * dy;
                sxz += dx * dz;
                syz += dy * dz;
            }
            XYZ direction;
            // The fit stays in plan unless the vertical spread is both more than a tenth of the
            // horizontal spread and above a small absolute floor; sxx = 10, syy = 0, szz = 0.5
            // stays 2D, while szz = 2 switches to the 3D eigenvector.
            if (!(szz > (sxx + syy) * 0.1 && szz > 0.0001))
            {
                // This is the closed-form angle of the principal axis of the 2x2 covariance. For
                // centers (0,0), (1,1), (2,2) the terms are sxx = syy = sxy = 2, so theta = 0.5 *
                // atan2(4, 0), which is 45 degrees.
                double theta = 0.5 * Math.Atan2(2.0 * sxy, sxx - syy);
                double cos = Math.Cos(theta);
                double sin = Math.Sin(theta);
                // This is the variance of the centers along (cos, sin). It is compared with the
                // variance along the perpendicular, so the direction kept is the one with the
                // larger spread.
                double majorVariance = cos * (sxx * cos + sxy * sin) + sin * (sxy * cos + syy * sin);
                double perpX = -sin;
                double perpY = cos;
                if (perpX * (sxx * perpX + sxy * perpY) + perpY * (sxy * perpX + syy * perpY) > majorVariance)
                {
                    cos = perpX;
                    sin = perpY;
                }
                direction = new XYZ(cos, sin, 0.0).Normalize();
            }
            else
            {
                // Vertical spread matters here, so the dominant eigenvector of the full 3x3
                // covariance is used and the axis may tilt out of plan.
                direction = ComputeDominantEigenvector(sxx, syy, szz, sxy, sxz, syz);
            }
            // An axis and its negation describe the same line, so the sign is fixed to make X
            // positive, or Y when X is near zero, or Z when both are near zero; (-0.6, 0.8, 0)
            // becomes (0.6, -0.8, 0), which keeps the angle and the order of projections stable.
            if (direction.X < -1E-06 || (Math.Abs(direction.X) <= 1E-06 && direction.Y < -1E-06) || (Math.Abs(direction.X) <= 1E-06 && Math.Abs(direction.Y) <= 1E-06 && direction.Z < -1E-06))
            {
                direction = -direction;
            }
            DistributionAxisType axisType = DistributionAxisType.Diagonal;
            double absX = Math.Abs(direction.X);
            double absY = Math.Abs(direction.Y);
            double absZ = Math.Abs(direction.Z);
            // Near-axis directions are snapped to exact basis vectors so items move purely along
            // one axis; for instance, (0.9998, 0.02, 0) becomes (1, 0, 0) and is labeled
            // Horizontal.
            if (absX >= 0.9995)
            {
                direction = XYZ.BasisX;
                axisType = DistributionAxisType.Horizontal;
            }
            else if (absY >= 0.9995 && absZ <= 0.0004999999999999449)
            {
                // A Y-dominant axis with almost no Z component snaps to the Y basis vector and is
                // labeled Vertical, meaning vertical in plan.
                direction = XYZ.BasisY;
                axisType = DistributionAxisType.Vertical;
            }
            else if (absZ >= 0.9995 && absX <= 0.0004999999999999449 && absY <= 0.0004999999999999449)
            {
                // A near-vertical axis snaps to Z and shares the Vertical label; directions that
                // match no branch stay Diagonal with their fitted values.
                direction = XYZ.BasisZ;
                axisType = DistributionAxisType.Vertical;
            }
            // This is the plan angle of the direction in degrees, shifted into 0 to 360; BasisY
            // gives 90, and BasisZ gives 0 because atan2(0, 0) is 0.
            double angle = Math.Atan2(direction.Y, direction.X) * 57.29577951308232;
            if (angle < 0.0)
            {
                angle += 360.0;
            }
            return new DistributionAxis
            {
                Origin = centroid,
                Direction = direction,
                AxisType = axisType,
                AngleDegrees = angle
            };
        }

        /// <summary>
        /// Chiếu tất cả tâm lên trục và chia đều lại khoảng cách.
        /// Công thức chia đều:
        /// targetDistance = firstDistance + index * spacing
        /// spacing = totalSpan / (n - 1)
        /// </summary>
        public static List<SmartCenterItem> DistributeEvenly(IList<SmartCenterItem> items, DistributionAxis axis)
        {
            // Empty or null input returns a new empty list rather than null, so callers can
            // iterate the result without checks.
            if (items == null || items.Count == 0)
            {
                return new List<SmartCenterItem>();
            }
            // A single item has nothing to space against, so it is marked fixed with a zero move
            // and returned in a copy of the list.
            if (items.Count < 2)
            {
                List<SmartCenterItem> list = items.ToList();
                foreach (SmartCenterItem item in list)
                {
                    item.IsFixed = true;
                    item.TargetCenter = item.OriginalCenter;
                    item.MoveVector = XYZ.Zero;
                }
                return list;
            }
            XYZ direction = axis.Direction;
            foreach (SmartCenterItem item in items)
            {
                // This is the signed distance of each center along the axis, measured from the
                // axis origin; only differences between these values are used later.
                item.ProjectedDistance = (item.OriginalCenter - axis.Origin).DotProduct(direction);
            }
            // Sorting gives the order along the axis, and the first and last items become the
            // fixed anchors; the returned list is in this order, not the input order.
            List<SmartCenterItem> sorted = items.OrderBy(x => x.ProjectedDistance).ToList();
            int count = sorted.Count;
            double firstDistance = sorted[0].ProjectedDistance;
          
            // Because the list is sorted ascending, the span is never negative; it is recorded on
            // the axis so the caller can refuse to move anything when it is near zero.
            double totalSpan = sorted[count - 1].ProjectedDistance - firstDistance;
            axis.TotalSpan = totalSpan;
            if (Math.Abs(totalSpan) <= 1E-06)
            {
                foreach (SmartCenterItem item in sorted)
                {
                    item.IsFixed = true;
                    item.TargetCenter = item.OriginalCenter;
                    item.MoveVector = XYZ.Zero;
                }
                return sorted;
            }
            // Example: projected distances 0, 2, 7 and 10 give a span of 10 and a spacing of 10 /
            // 3, about 3.333, so the targets are 0, 3.333, 6.667 and 10.
            double spacing = totalSpan / (count - 1);
           
            for (int i = 0; i < count; i++)
            {
                SmartCenterItem smartCenterItem = sorted[i];
                if (i == 0 || i == count - 1)
                {
                    smartCenterItem.IsFixed = true;
                    smartCenterItem.TargetCenter = smartCenterItem.OriginalCenter;
                    smartCenterItem.MoveVector = XYZ.Zero;
                    continue;
                }
                smartCenterItem.IsFixed = false;
                // In that example the second item moves by 3.333 - 2 = 1.333 and the third by
                // 6.667 - 7 = -0.333. Both move along the axis only, so any offset perpendicular
                // to the axis is kept.
                double offset = firstDistance + i * spacing - smartCenterItem.ProjectedDistance;
                smartCenterItem.MoveVector = direction * offset;
                smartCenterItem.TargetCenter = smartCenterItem.OriginalCenter + smartCenterItem.MoveVector;
            }
            return sorted;
        }

        /// <summary>
        /// Giải bài toán trị riêng 3x3 xấp xỉ cho ma trận hiệp phương sai và trả eigenvector lớn nhất.
        /// </summary>
        private static XYZ ComputeDominantEigenvector(double sxx, double syy, double szz, double sxy, double sxz, double syz)
        {
            // Power iteration: repeatedly multiplying by the covariance matrix and renormalizing
            // turns the start vector toward the eigenvector with the largest eigenvalue, over a
            // fixed 20 rounds.
            XYZ vector = (szz >= sxx && szz >= syy ? new XYZ(sxz, syz, szz) : (sxx >= syy ? new XYZ(sxx, sxy, sxz) : new XYZ(sxy, syy, syz))).Normalize();
            for (int i = 0; i < 20; i++)
            {
                double nextX = sxx * vector.X + sxy * vector.Y + sxz * vector.Z;
                double nextY = sxy * vector.X + syy * vector.Y + syz * vector.Z;
                double nextZ = sxz * vector.X + syz * vector.Y + szz * vector.Z;
                double length = Math.Sqrt(nextX * nextX + nextY * nextY + nextZ * nextZ);
                // A near-zero product means the matrix sends the current vector to almost nothing,
                // so iteration stops and the last unit vector is returned.
                if (length < 1E-09)
                {
                    break;
                }
                vector = new XYZ(nextX / length, nextY / length, nextZ / length);
            }
            return vector;
        }
    }
}
