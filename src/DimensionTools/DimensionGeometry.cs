/*
 * Plan geometry of dimension lines, in feet: the bound line of an existing linear dimension, the
 * placement of a line beside a side, and the spreading of planned lines that would be drawn on
 * top of each other or of a dimension already in the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace DimensionTools
{
    public static class DimensionGeometry
    {
        /// <summary>
        /// Same tolerance as DimensionOverlapChecker: lines closer than this share one position.
        /// </summary>
        private const double Tolerance = 0.05;

        /// <summary>
        /// How far a line is moved each time it still overlaps another one (about 300 mm).
        /// </summary>
        private const double ShiftStep = 1.0;

        private const int MaxShifts = 20;

        /// <summary>
        /// The bound line that a linear dimension covers, from its first to its last reference.
        /// Revit gives a linear dimension's Curve unbound, so the extent is rebuilt from the
        /// origin and value of the dimension or of each segment. Null when there is no line.
        /// </summary>
        public static Line GetDimensionLine(Dimension dimension, View view)
        {
            if (dimension == null)
                return null;

            try
            {
                Line curve = dimension.Curve as Line;
                if (curve == null)
                    return null;
                if (curve.IsBound)
                    return curve;

                XYZ direction = curve.Direction.Normalize();
                XYZ origin = curve.Origin;
                double min = double.MaxValue;
                double max = double.MinValue;

                if (dimension.NumberOfSegments > 1)
                {
                    foreach (DimensionSegment segment in dimension.Segments)
                    {
                        double centre = (segment.Origin - origin).DotProduct(direction);
                        double half = (segment.Value ?? 0d) / 2d;
                        min = Math.Min(min, centre - half);
                        max = Math.Max(max, centre + half);
                    }
                }
                else
                {
                    double centre = (dimension.Origin - origin).DotProduct(direction);
                    double half = (dimension.Value ?? 0d) / 2d;
                    min = centre - half;
                    max = centre + half;
                }

                if (max - min < 1e-6)
                    return null;

                return Line.CreateBound(origin + direction * min, origin + direction * max);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The midpoint of start–end moved square to that segment by offsetFeet, in plan, off the
        /// side line toward the side where the given point lies (for a room side, the room centre,
        /// so the line clears the points that stand out into the room). Without a point, or with a
        /// point on the line, the left-hand normal of start→end is used.
        /// </summary>
        public static XYZ OffsetMidpointAwayFrom(XYZ start, XYZ end, XYZ point, double offsetFeet)
        {
            XYZ midpoint = (start + end) * 0.5;
            XYZ direction = end - start;
            XYZ normal = new XYZ(-direction.Y, direction.X, 0d);
            if (normal.GetLength() < 1e-9)
                return midpoint;
            normal = normal.Normalize();

            if (point != null && normal.DotProduct(new XYZ(point.X - midpoint.X, point.Y - midpoint.Y, 0d)) < 0d)
                normal = normal.Negate();

            return midpoint + normal * offsetFeet;
        }

        /// <summary>
        /// With autoAvoidOverlap on, moves each planned line that lies on the same line as, and
        /// overlaps, an earlier planned line or a linear dimension already in the view. It is moved
        /// square to itself in steps of ShiftStep, away from the walls it measures: a line inside a
        /// room of the view moves toward the room's centre, any other line away from the centre of
        /// all planned lines, so stacked chains grow outward. Returns how many lines were moved.
        /// </summary>
        public static int ShiftOverlappingDimensions(Document doc, View view, List<DimensionRequest> requests, bool autoAvoidOverlap)
        {
            if (!autoAvoidOverlap || requests == null || requests.Count == 0)
                return 0;

            List<Line> taken = new List<Line>();
            List<Room> rooms = new List<Room>();
            if (doc != null && view != null)
            {
                try
                {
                    rooms = new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_Rooms).OfType<Room>().ToList();
                    foreach (Dimension existing in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
                    {
                        if (existing.DimensionShape != DimensionShape.Linear)
                            continue;
                        Line existingLine = GetDimensionLine(existing, view);
                        if (existingLine != null)
                            taken.Add(existingLine);
                    }
                }
                catch
                {
                }
            }

            List<Line> planned = requests.Where(r => r?.DimensionLine != null && r.DimensionLine.IsBound).Select(r => r.DimensionLine).ToList();
            if (planned.Count == 0)
                return 0;
            XYZ centre = planned.Select(Midpoint).Aggregate((a, b) => a + b) / planned.Count;

            int moved = 0;
            foreach (DimensionRequest request in requests)
            {
                if (request?.DimensionLine == null || !request.DimensionLine.IsBound)
                    continue;

                Line line = request.DimensionLine;
                XYZ direction = line.Direction.Normalize();
                XYZ normal = new XYZ(-direction.Y, direction.X, 0d).Normalize();
                XYZ midpoint = Midpoint(line);
                XYZ roomCentre = (rooms.FirstOrDefault(r => IsInRoom(r, midpoint))?.Location as LocationPoint)?.Point;
                if (roomCentre != null ? normal.DotProduct(roomCentre - midpoint) < 0d : normal.DotProduct(midpoint - centre) < 0d)
                    normal = normal.Negate();

                int shifts = 0;
                while (shifts < MaxShifts && taken.Any(other => Overlaps(line, other)))
                {
                    line = Line.CreateBound(line.GetEndPoint(0) + normal * ShiftStep, line.GetEndPoint(1) + normal * ShiftStep);
                    shifts++;
                }

                if (shifts > 0)
                {
                    request.DimensionLine = line;
                    moved++;
                }
                taken.Add(line);
            }

            return moved;
        }

        private static bool IsInRoom(Room room, XYZ point)
        {
            try
            {
                return room.IsPointInRoom(point);
            }
            catch
            {
                return false;
            }
        }

        private static XYZ Midpoint(Line line)
        {
            return (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
        }

        /// <summary>
        /// Parallel (either way round), on the same line within Tolerance, and sharing more than
        /// Tolerance of their length; Z is ignored.
        /// </summary>
        private static bool Overlaps(Line line, Line other)
        {
            XYZ direction = line.Direction.Normalize();
            if (Math.Abs(direction.DotProduct(other.Direction.Normalize())) < 0.999)
                return false;

            XYZ normal = new XYZ(-direction.Y, direction.X, 0d).Normalize();
            if (Math.Abs((Midpoint(other) - Midpoint(line)).DotProduct(normal)) > Tolerance)
                return false;

            double a0 = line.GetEndPoint(0).DotProduct(direction);
            double a1 = line.GetEndPoint(1).DotProduct(direction);
            double b0 = other.GetEndPoint(0).DotProduct(direction);
            double b1 = other.GetEndPoint(1).DotProduct(direction);
            return Math.Min(Math.Max(a0, a1), Math.Max(b0, b1)) - Math.Max(Math.Min(a0, a1), Math.Min(b0, b1)) > Tolerance;
        }
    }
}
