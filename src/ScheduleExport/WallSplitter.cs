/*
 * Works out where each layer group of a compound wall goes as its own wall, then trims those group
 * lines where walls meet. BuildLayerOffsets runs first for each source wall. It turns the wall's
 * location line and the chosen alignment into a signed perpendicular offset for each group's
 * centre, builds the offset curve and labels it Core, Exterior or Interior.
 * ResolveOffsetIntersections then takes all placements together with the walls whose Ids they
 * carry in SourceWallId. It finds pairs of straight walls that meet at an end and moves the ends
 * of matching group lines to their intersections, directly for corners and through
 * AdjustJoiningWall for tees. All distances are in Revit's internal feet, and placements are
 * updated in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace ScheduleExport
{
    public static class WallSplitter
    {
        /// <summary>
        /// Returns one placement per group in list order, or an empty list when the wall, the
        /// groups or the location curve is missing. Offsets are signed distances perpendicular to
        /// the location curve; in this frame the exterior face sits at a negative offset before the
        /// Flipped correction.
        /// </summary>
        public static List<WallSplitPlacement> BuildLayerOffsets(Autodesk.Revit.DB.Wall originalWall, List<LayerInfo> coreLayersInfo, List<LayerGroup> layerGroups, AlignmentOption alignmentOption)
        {
            List<WallSplitPlacement> locateInfos = new List<WallSplitPlacement>();
            if (originalWall == null || layerGroups == null || layerGroups.Count == 0)
                return locateInfos;

            LocationCurve locationCurve = originalWall.Location as LocationCurve;
            if (locationCurve == null || locationCurve.Curve == null)
                return locateInfos;

            Curve originalCurve = locationCurve.Curve;
            WallType wallType = originalWall.WallType;
            CompoundStructure compoundStructure = wallType.GetCompoundStructure();
            double totalWallWidth = wallType.Width;
            // When this is less than the wall width, the alignment option decides where the spare
            // width goes.
            double totalLayerGroupsWidth = layerGroups.Sum(g => g.TotalThicknessFeet);

            // Falls back to centreline when the wall has no location-line parameter; the stored
            // integer is cast straight to the enum.
            WallLocationLine locationLine = WallLocationLine.WallCenterline;
            Parameter locParam = originalWall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
            if (locParam != null)
                locationLine = (WallLocationLine)locParam.AsInteger();

            // GetDistanceToExteriorFace measures inward from the exterior face to the location
            // line, so negating it gives the exterior face's signed offset from the curve: a 1.0
            // ft wall on its centreline gives -0.5.
            double referenceDistFromOriginCurveToExteriorFace = -GetDistanceToExteriorFace(locationLine, totalWallWidth, compoundStructure);
            
            double startOffset = referenceDistFromOriginCurveToExteriorFace;
            // For that 1.0 ft wall with groups totalling 0.6 ft: exterior keeps -0.5; centreline
            // gives -0.5 + 0.5 - 0.3 = -0.3, centring the stack on the old centreline; interior
            // gives -0.5 + 1.0 - 0.6 = -0.1, so the stack ends at the old interior face, +0.5.
            switch (alignmentOption)
            {
                case AlignmentOption.KeepExteriorFace:
                    startOffset = referenceDistFromOriginCurveToExteriorFace;
                    break;
                case AlignmentOption.KeepCenterline:
                    startOffset = referenceDistFromOriginCurveToExteriorFace + (totalWallWidth / 2.0) - (totalLayerGroupsWidth / 2.0);
                    break;
                case AlignmentOption.KeepInteriorFace:
                    startOffset = referenceDistFromOriginCurveToExteriorFace + totalWallWidth - totalLayerGroupsWidth;
                    break;
            }

            // First pass stacks groups from startOffset to find the centre of the first
            // ContainsCore group; that value is used only as the dividing line for labelling the
            // other groups. With no core group, the middle of the whole stack is used.
            double coreCenterOffset = 0;
            bool hasCore = false;
            double cumulativeOffsetForCore = 0;
            foreach (var group in layerGroups)
            {
                double groupThickness = group.TotalThicknessFeet;
                double centerPos = startOffset + cumulativeOffsetForCore + groupThickness / 2.0;

                if (group.ContainsCore)
                {
                    coreCenterOffset = centerPos;
                    hasCore = true;
                    break;
                }
                cumulativeOffsetForCore += groupThickness;
            }

            if (!hasCore)
                coreCenterOffset = startOffset + totalLayerGroupsWidth / 2.0;

            cumulativeOffsetForCore = 0;
            
            foreach (var group in layerGroups)
            {
                double groupThickness = group.TotalThicknessFeet;
                double groupCenterOffset = 0;

                // With coreLayersInfo and layer indices present, the centre is measured from the
                // original exterior face. It adds the thickness of every coreLayersInfo entry
                // whose index is below the group's smallest index, and startOffset does not enter.
                // Example: entries of 0.1 and 0.2 ft before a 0.4 ft group on a 1.0 ft centreline
                // wall give -0.5 + 0.3 + 0.2 = 0.0.
                if (coreLayersInfo != null && coreLayersInfo.Count > 0 && group.Layers != null && group.Layers.Count > 0)
                {
                    int groupMinIndex = group.Layers.Min(l => l.LayerIndex);
                    double coreLayersBefore = coreLayersInfo.Where(l => l.LayerIndex < groupMinIndex).Sum(l => l.ThicknessFeet);
                    
                    
                    double localOffset = coreLayersBefore + groupThickness / 2.0;
                    
                    groupCenterOffset = referenceDistFromOriginCurveToExteriorFace + localOffset;
                }
                else
                {
                    // Otherwise groups are stacked back to back from startOffset in list order.
                    groupCenterOffset = startOffset + cumulativeOffsetForCore + groupThickness / 2.0;
                }

                double finalOffsetDist = groupCenterOffset;
                // The sign changes for flipped walls, while groupCenterOffset keeps the unflipped
                // value for the side test below.
                if (originalWall.Flipped)
                    finalOffsetDist = -finalOffsetDist;
                
                Curve offsetCurve = CreateOffsetCurve(originalCurve, finalOffsetDist);
                
                // Side labels compare unflipped offsets: a group below the core centre, toward the
                // exterior face, is Exterior, and the two labels swap when the wall is flipped.
                // ResolveOffsetIntersections pairs groups across walls by these labels.
                LayerSide side = LayerSide.Core;
                if (group.ContainsCore)
                {
                    side = LayerSide.Core;
                }
                else
                {
                    double originalGroupOffset = groupCenterOffset;
                    
                    if (originalGroupOffset < coreCenterOffset)
                    {
                        side = originalWall.Flipped ? LayerSide.Interior : LayerSide.Exterior;
                    }
                    else
                    {
                        
                        side = originalWall.Flipped ? LayerSide.Exterior : LayerSide.Interior;
                    }
                }

                // Always centreline, because the offset curve already runs through the group's
                // centre.
                locateInfos.Add(new WallSplitPlacement
                {
                    Group = group,
                    OffsetCurve = offsetCurve,
                    OffsetDistanceFeet = finalOffsetDist,
                    LocationLine = WallLocationLine.WallCenterline,
                    SourceWallId = originalWall.Id,
                    Side = side
                });

                cumulativeOffsetForCore += groupThickness;
            }

            return locateInfos;
        }

        /// <summary>
        /// Trims straight group lines so that walls which met at corners or tees meet again layer
        /// by layer. Layers are found by SourceWallId, so allNewWalls must hold the walls with
        /// those Ids. Only Line curves are adjusted; arcs and other curves keep what
        /// BuildLayerOffsets gave them. Null input gives an empty list.
        /// </summary>
        public static List<WallSplitPlacement> ResolveOffsetIntersections(List<WallSplitPlacement> offsetInfos, List<Autodesk.Revit.DB.Wall> allNewWalls)
        {
            if (offsetInfos == null || offsetInfos.Count == 0 || allNewWalls == null || allNewWalls.Count == 0)
                return offsetInfos ?? new List<WallSplitPlacement>();

            Dictionary<WallSplitPlacement, Autodesk.Revit.DB.Line> adjustedCurves = new Dictionary<WallSplitPlacement, Autodesk.Revit.DB.Line>();
            foreach (var offsetInfo in offsetInfos)
            {
                if (offsetInfo.OffsetCurve is Autodesk.Revit.DB.Line line)
                {
                    adjustedCurves[offsetInfo] = line;
                }
            }

            // Distance in feet within which the joint point counts as lying at a wall's end.
            double connectionTolerance = 0.5;

            for (int i = 0; i < allNewWalls.Count; i++)
            {
                for (int j = i + 1; j < allNewWalls.Count; j++)
                {
                    var wallA = allNewWalls[i];
                    var wallB = allNewWalls[j];

                    if (!(wallA.Location is LocationCurve locA) || !(wallB.Location is LocationCurve locB))
                        continue;

                    Autodesk.Revit.DB.Line curveA = locA.Curve as Autodesk.Revit.DB.Line;
                    Autodesk.Revit.DB.Line curveB = locB.Curve as Autodesk.Revit.DB.Line;

                    if (curveA == null || curveB == null)
                        continue;

                    var startA = curveA.GetEndPoint(0);
                    var endA = curveA.GetEndPoint(1);
                    var startB = curveB.GetEndPoint(0);
                    var endB = curveB.GetEndPoint(1);

                    var dirA = (endA - startA).Normalize();
                    var dirB = (endB - startB).Normalize();

                    // The cross product of unit directions is the sine of the angle between them,
                    // so walls within about 0.06 degrees of parallel are skipped.
                    double angle = Math.Abs(dirA.X * dirB.Y - dirA.Y * dirB.X);
                    if (angle < 0.001)
                        continue;

                    var intersection = GetIntersection(curveA, curveB);
                    if (intersection == null)
                        continue;

                    // Check which ends are close to intersection
                    double distAtoA0 = ProjectOntoDirection(startA, dirA, intersection);
                    double distBtoB0 = ProjectOntoDirection(startB, dirB, intersection);

                    // The projections give the joint's distance along each wall from its start:
                    // near 0 means the start, and near the wall's length means the end. Example:
                    // on a 10 ft wall a joint 9.8 ft along counts as the end. A joint more than
                    // 0.5 ft from both ends is mid-span.
                    bool isAtStartA = Math.Abs(distAtoA0) < connectionTolerance;
                    bool isAtEndA = Math.Abs(distAtoA0 - curveA.Length) < connectionTolerance;
                    bool aConnected = isAtStartA || isAtEndA;

                    bool isAtStartB = Math.Abs(distBtoB0) < connectionTolerance;
                    bool isAtEndB = Math.Abs(distBtoB0 - curveB.Length) < connectionTolerance;
                    bool bConnected = isAtStartB || isAtEndB;

                    // Both walls end at the joint, as at an L corner. A layers are paired in
                    // order of offset with B layers of the same label, and both lines of each
                    // pair are cut at their intersection.
                    if (aConnected && bConnected)
                    {
                        // True when the joint is not at the start, so the ternaries below move end
                        // 1 in that case and end 0 when the joint is at the start.
                        bool aConnectedAtStart = !isAtStartA;
                        bool bConnectedAtStart = !isAtStartB;

                        var layersA = offsetInfos.Where(o => o.SourceWallId == wallA.Id).ToList();
                        var layersB = offsetInfos.Where(o => o.SourceWallId == wallB.Id).ToList();

                        foreach (var sideType in new[] { LayerSide.Core, LayerSide.Exterior, LayerSide.Interior })
                        {
                            var aLayersOnSide = layersA.Where(o => o.Side == sideType).OrderBy(o => o.OffsetDistanceFeet).ToList();
                            var bLayersOnSide = layersB.Where(o => o.Side == sideType).OrderBy(o => o.OffsetDistanceFeet).ToList();

                            for (int k = 0; k < Math.Min(aLayersOnSide.Count, bLayersOnSide.Count); k++)
                            {
                                var aLayer = aLayersOnSide[k];
                                var bLayer = bLayersOnSide[k];
                                if (adjustedCurves.TryGetValue(aLayer, out var aLine) && 
                                    adjustedCurves.TryGetValue(bLayer, out var bLine))
                                {
                                    // Lines are read back from adjustedCurves, so each trim builds
                                    // on earlier ones. GetIntersection uses the unbounded lines, so
                                    // it finds a point even beyond the current ends.
                                    var layerIntersection = GetIntersection(aLine, bLine);
                                    if (layerIntersection != null)
                                    {
                                        adjustedCurves[aLayer] = MoveLineEnd(aLine, aConnectedAtStart ? 1 : 0, layerIntersection);
                                        adjustedCurves[bLayer] = MoveLineEnd(bLine, bConnectedAtStart ? 1 : 0, layerIntersection);
                                    }
                                }
                            }
                        }
                    }
                    else if (!aConnected && bConnected)
                    {
                        // Only B ends at the joint, a tee where B meets the side of A, so B's
                        // layers are trimmed against A.
                        int endBIndex = isAtStartB ? 0 : 1;
                        AdjustJoiningWall(wallA, wallB, endBIndex, offsetInfos, adjustedCurves);
                    }
                    else if (aConnected && !bConnected)
                    {
                        // The mirror case, where A joins the side of B. Walls crossing mid-span,
                        // with neither end at the joint, are left as they are.
                        int endAIndex = isAtStartA ? 0 : 1;
                        AdjustJoiningWall(wallB, wallA, endAIndex, offsetInfos, adjustedCurves);
                    }
                }
            }

            foreach (var kvp in adjustedCurves)
            {
                kvp.Key.OffsetCurve = kvp.Value;
            }

            return offsetInfos;
        }

        /// <summary>
        /// Trims the layers of wallB, which meets the joint at endBIndex, against the layers of
        /// wallA, which it meets side-on. Only wallB's lines change.
        /// </summary>
        private static void AdjustJoiningWall(Autodesk.Revit.DB.Wall wallA, Autodesk.Revit.DB.Wall wallB, int endBIndex, List<WallSplitPlacement> offsetInfos, Dictionary<WallSplitPlacement, Autodesk.Revit.DB.Line> adjustedCurves)
        {
            var layersA = offsetInfos.Where(o => o.SourceWallId == wallA.Id).ToList();
            var layersB = offsetInfos.Where(o => o.SourceWallId == wallB.Id).ToList();

            if (!(wallB.Location is LocationCurve locB) || !(wallA.Location is LocationCurve locA))
                return;

            var curveB = locB.Curve as Autodesk.Revit.DB.Line;
            var curveA = locA.Curve as Autodesk.Revit.DB.Line;

            if (curveB == null || curveA == null)
                return;

            // Unit vector from wallB's joint end toward its other end, pointing into wallB.
            var dirB = endBIndex == 0 
                ? (curveB.GetEndPoint(1) - curveB.GetEndPoint(0)).Normalize()
                : (curveB.GetEndPoint(0) - curveB.GetEndPoint(1)).Normalize();

            var startA = curveA.GetEndPoint(0);
            var dirA = (curveA.GetEndPoint(1) - startA).Normalize();
            // wallA's direction turned a quarter turn anticlockwise in plan. A positive dot
            // product puts wallB on that side, which selects wallA's Exterior layers; otherwise
            // its Interior layers are used.
            var dirAPerp = new Autodesk.Revit.DB.XYZ(-dirA.Y, dirA.X, 0).Normalize();

            double dotProduct = dirB.DotProduct(dirAPerp);
            LayerSide connectionSide = dotProduct > 0 ? LayerSide.Exterior : LayerSide.Interior;

            var layersASameSide = layersA.Where(o => o.Side == connectionSide).ToList();

            var aCoreLayer = layersA.FirstOrDefault(o => o.Side == LayerSide.Core);

            foreach (var layerB in layersB)
            {
                if (!adjustedCurves.TryGetValue(layerB, out var lineB))
                    continue;

                // B's core lines end on the first Core placement of A. B's other layers, whatever
                // their own label, end on the first A layer on the connection side that they
                // intersect.
                if (layerB.Side == LayerSide.Core)
                {
                    if (aCoreLayer != null && adjustedCurves.TryGetValue(aCoreLayer, out var lineA))
                    {
                        var intersection = GetIntersection(lineB, lineA);
                        if (intersection != null)
                        {
                            
                            adjustedCurves[layerB] = MoveLineEnd(lineB, endBIndex, intersection);
                        }
                    }
                }
                else
                {
                    foreach (var layerA in layersASameSide)
                    {
                        if (!adjustedCurves.TryGetValue(layerA, out var lineA))
                            continue;
                        
                        var intersection = GetIntersection(lineB, lineA);
                        if (intersection != null)
                        {
                            
                            adjustedCurves[layerB] = MoveLineEnd(lineB, endBIndex, intersection);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces end 0 or 1 with newPoint. If the result would be 0.01 ft long or shorter, the
        /// original line is returned unchanged instead of building a degenerate line.
        /// </summary>
        private static Autodesk.Revit.DB.Line MoveLineEnd(Autodesk.Revit.DB.Line line, int endIndex, Autodesk.Revit.DB.XYZ newPoint)
        {
            var start = endIndex == 0 ? newPoint : line.GetEndPoint(0);
            var end = endIndex == 1 ? newPoint : line.GetEndPoint(1);

            if (start.DistanceTo(end) > 0.01)
            {
                return Autodesk.Revit.DB.Line.CreateBound(start, end);
            }

            return line;
        }

        /// <summary>
        /// Intersects the two unbounded lines in plan by solving p1 + t·d1 = p2 + s·d2 for t with
        /// 2D cross products, and returns null when they are near parallel. Example: from (0,0)
        /// along +X and from (3,-2) along +Y give det = 1, t = 3, point (3,0). Z is the mean of the
        /// two start heights.
        /// </summary>
        private static Autodesk.Revit.DB.XYZ GetIntersection(Autodesk.Revit.DB.Line line1, Autodesk.Revit.DB.Line line2)
        {
            if (line1 == null || line2 == null)
                return null;

            var p1 = line1.GetEndPoint(0);
            var d1 = (line1.GetEndPoint(1) - p1).Normalize();

            var p2 = line2.GetEndPoint(0);
            var d2 = (line2.GetEndPoint(1) - p2).Normalize();

            double det = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(det) < 0.001)
                return null;

            double t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / det;

            return new Autodesk.Revit.DB.XYZ(
                p1.X + t * d1.X,
                p1.Y + t * d1.Y,
                (p1.Z + p2.Z) / 2);
        }

        /// <summary>
        /// Signed distance of p2 along the unit direction, measured from p1. Any null argument
        /// returns 0, which callers read as lying at the start.
        /// </summary>
        private static double ProjectOntoDirection(Autodesk.Revit.DB.XYZ p1, Autodesk.Revit.DB.XYZ direction, Autodesk.Revit.DB.XYZ p2)
        {
            if (p1 == null || direction == null || p2 == null)
                return 0;

            var v = p2 - p1;
            return v.DotProduct(direction);
        }

        /// <summary>
        /// Distance inward from the exterior finish face to the location line. Without a compound
        /// structure, the core cases fall back to the matching finish-face values.
        /// </summary>
        private static double GetDistanceToExteriorFace(WallLocationLine locationLine, double wallWidth, CompoundStructure compound)
        {
            switch (locationLine)
            {
                case WallLocationLine.WallCenterline:
                    return wallWidth / 2;
                case WallLocationLine.FinishFaceExterior:
                    return 0;
                case WallLocationLine.FinishFaceInterior:
                    return wallWidth;
                case WallLocationLine.CoreCenterline:
                    if (compound == null)
                        return wallWidth / 2;
                    return GetCoreCenterOffset(compound);
                case WallLocationLine.CoreExterior:
                    if (compound == null)
                        return 0;
                    return GetCoreExteriorOffset(compound);
                case WallLocationLine.CoreInterior:
                    if (compound == null)
                        return wallWidth;
                    return GetCoreInteriorOffset(compound);
                default:
                    return wallWidth / 2;
            }
        }

        /// <summary>
        /// Compound layers run from exterior to interior, so the widths before the first core layer
        /// give the depth of the core's exterior face. Example: widths 0.1, 0.5 and 0.05 with core
        /// at index 1 give 0.1 here, 0.6 from GetCoreInteriorOffset and 0.35 as the core centre.
        /// </summary>
        private static double GetCoreExteriorOffset(CompoundStructure compound)
        {
            if (compound == null) return 0;
            int firstCoreIndex = compound.GetFirstCoreLayerIndex();
            double startOffset = 0;
            var layers = compound.GetLayers();
            for (int i = 0; i < firstCoreIndex && i < layers.Count; i++)
            {
                startOffset += layers[i].Width;
            }
            return startOffset;
        }

        private static double GetCoreInteriorOffset(CompoundStructure compound)
        {
            if (compound == null) return 0;
            int lastCoreIndex = compound.GetLastCoreLayerIndex();
            double endOffset = 0;
            var layers = compound.GetLayers();
            for (int i = 0; i <= lastCoreIndex && i < layers.Count; i++)
            {
                endOffset += layers[i].Width;
            }
            return endOffset;
        }

        private static double GetCoreCenterOffset(CompoundStructure compound)
        {
            double start = GetCoreExteriorOffset(compound);
            double end = GetCoreInteriorOffset(compound);
            return (start + end) / 2;
        }

        /// <summary>
        /// Offsets under 0.0001 ft return a copy. For a line, both ends move along the direction
        /// turned a quarter turn clockwise in plan: a line along +X with distance 0.3 moves to y =
        /// -0.3. Arcs and other curves use CreateOffset about Z; any exception leaves an unshifted
        /// copy.
        /// </summary>
        private static Curve CreateOffsetCurve(Curve baseCurve, double offsetDistance)
        {
            if (Math.Abs(offsetDistance) < 0.0001)
                return baseCurve.Clone();

            if (baseCurve is Autodesk.Revit.DB.Line line)
            {
                var start = line.GetEndPoint(0);
                var end = line.GetEndPoint(1);
                var direction = (end - start).Normalize();
                var perpDir = new Autodesk.Revit.DB.XYZ(direction.Y, -direction.X, 0).Normalize();
                var offset = perpDir * offsetDistance;

                return Autodesk.Revit.DB.Line.CreateBound(start + offset, end + offset);
            }
            else if (baseCurve is Autodesk.Revit.DB.Arc arc)
            {
                try
                {
                    return arc.CreateOffset(offsetDistance, Autodesk.Revit.DB.XYZ.BasisZ);
                }
                catch
                {
                    return arc.Clone();
                }
            }

            try
            {
                return baseCurve.CreateOffset(offsetDistance, Autodesk.Revit.DB.XYZ.BasisZ);
            }
            catch
            {
                return baseCurve.Clone();
            }
        }
    }
}
