/*
 * Decides whether structural framing already sits over a wall opening, where a new lintel would
 * duplicate it. It gathers framing family instances whose bounds touch a box around the opening
 * centre. It then accepts the first one whose location line runs roughly along the wall, with its
 * midpoint near the given lintel bottom height and near the opening centre in plan.
 */
using System;
using Autodesk.Revit.DB;
using RalroLix.Lintels.Models;

namespace ScheduleExport
{
    public static class OpeningLintelDetector
    {
        /// <summary>
        /// Checks if there is an existing beam or framing member located within/near the opening.
        /// This prevents generating duplicate lintels over pre-existing lintels or structural members.
        /// </summary>
        public static bool HasLintelNearOpening(Document doc, OpeningInfo wallOpening, double lintelBottomZ)
        {
            // Missing input returns false, which callers cannot tell apart from finding no
            // framing.
            if (doc == null || wallOpening == null || !wallOpening.IsValid || wallOpening.OpeningCenter == null || wallOpening.WallDirection == null)
                return false;

            // A height that is not a finite number returns false before any XYZ or Outline is
            // built from it.
            if (double.IsNaN(lintelBottomZ) || double.IsInfinity(lintelBottomZ))
                return false;

            if (double.IsNaN(wallOpening.OpeningCenter.X) || double.IsNaN(wallOpening.OpeningCenter.Y) || double.IsNaN(wallOpening.OpeningCenter.Z) ||
                double.IsInfinity(wallOpening.OpeningCenter.X) || double.IsInfinity(wallOpening.OpeningCenter.Y) || double.IsInfinity(wallOpening.OpeningCenter.Z))
                return false;

            try
            {
                // Step 1: Create a bounding box around the opening area
                double scanWidthHorizontal = 3.0; // 3 ft horizontal buffer
                // Distances are in feet, Revit's internal length unit. The box follows the project
                // X and Y axes, not the wall, so it reaches 3 ft in both plan directions.
                double scanWidthVertical = 2.0;   // 2 ft vertical buffer above and below the lintel bottom

                XYZ minPoint = new XYZ(
                    wallOpening.OpeningCenter.X - scanWidthHorizontal,
                    wallOpening.OpeningCenter.Y - scanWidthHorizontal,
                    lintelBottomZ - scanWidthVertical
                );

                XYZ maxPoint = new XYZ(
                    wallOpening.OpeningCenter.X + scanWidthHorizontal,
                    wallOpening.OpeningCenter.Y + scanWidthHorizontal,
                    lintelBottomZ + scanWidthVertical
                );

                Outline outline = new Outline(minPoint, maxPoint);
                BoundingBoxIntersectsFilter bbFilter = new BoundingBoxIntersectsFilter(outline);

                // Step 2: Collect framing instances (Structural Framing category) within bounding box
                FilteredElementCollector framingCollector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .WherePasses(bbFilter)
                    .OfClass(typeof(FamilyInstance));

                // The box only narrows the search; the checks below decide.
                foreach (FamilyInstance beam in framingCollector)
                {
                    if (beam == null || !beam.IsValidObject)
                        continue;

                    if (!(beam.Location is LocationCurve locCurve) || locCurve.Curve == null)
                        continue;

                    Curve curve = locCurve.Curve;
                    XYZ beamStart = curve.GetEndPoint(0);
                    XYZ beamEnd = curve.GetEndPoint(1);

                    if (beamStart == null || beamEnd == null)
                        continue;

                    XYZ beamVector = beamEnd - beamStart;
                    // Lines of near-zero length are skipped because they give no usable direction
                    // to normalize.
                    if (beamVector.GetLength() < 0.001)
                        continue;

                    XYZ beamDirection = beamVector.Normalize();

                    // A framing member is considered an existing lintel if it is parallel (same direction) to the wall
                    double alignment = Math.Abs(beamDirection.DotProduct(wallOpening.WallDirection));
                    // The absolute value accepts beams drawn in either direction along the wall. A
                    // threshold of 0.85 admits lines within about 32 degrees of it.
                    if (alignment < 0.85) // Not parallel to wall - likely a column or perpendicular beam
                        continue;

                    // Compute beam midpoint
                    XYZ beamMid = (beamStart + beamEnd) * 0.5;

                    // Check if beam's mid-point is close to our calculated lintel bottom Z-level (+/- 1.5 ft)
                    if (Math.Abs(beamMid.Z - lintelBottomZ) > 1.5)
                        continue;

                    // Check distance in horizontal plane to opening center (within 2.5 ft radial distance to opening center)
                    double horizontalDist = Math.Sqrt(Math.Pow(beamMid.X - wallOpening.OpeningCenter.X, 2) + Math.Pow(beamMid.Y - wallOpening.OpeningCenter.Y, 2));
                    // Example: opening centre (10, 5), lintelBottomZ 8, beam from (8, 5, 8.2) to
                    // (12, 5, 8.2) on a wall along X. Alignment is 1, the midpoint is 0.2 ft off
                    // in Z, and the plan distance is 0, so it counts. A beam with its midpoint 2.8
                    // ft along the wall passes the box but fails here.
                    if (horizontalDist <= 2.5)
                        return true; // Pre-existing framing found!
                }
            }
            catch { }

            // Reached when no member qualifies, or when any call throws, since the empty catch
            // absorbs every exception.
            return false;
        }
    }
}
