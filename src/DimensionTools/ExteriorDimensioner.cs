/*
 * Collects DimensionRequest objects (a dimension line plus its references) for building footprints
 * in a plan view. GenerateDimensions runs CreateBuildingSideDimension for North, South, East and
 * West, then CreateSegmentDimensions for each slanted segment, and finally passes the combined
 * list to DimensionGeometry.ShiftOverlappingDimensions. Each side is handled along one measuring
 * axis: a coordinate along it (X for North/South, Y for East/West) orders the anchors, and a depth
 * across it locates the facade. FindOuterFaceReferences fixes the start and end anchors, and
 * FindOuterFaceCoordinate gives the baseline that the lines are offset from. Up to four chains per
 * side (openings, grids, wall steps, overall) are built as DimensionAnchor lists, passed through
 * SortAndDeduplicateDimensionReferences, and stacked outward by a per-side counter; the wall steps
 * come from CalculateRelevantWallWidthBreaks. No state survives between calls, and all distances
 * are Revit internal feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Dimensions.Exterior.Models;

namespace DimensionTools
{
    /// <summary>
    /// Static helper class for exterior dimensioning logic.
    /// </summary>
    public static class ExteriorDimensioner
    {
        #region Main Entry Point

        /// <summary>
        /// Creates all exterior auto-dimensions for building footprints in a view.
        /// This is the main entry point that coordinates all dimension creation for all sides.
        /// </summary>
        /// <param name="document">The Revit document.</param>
        /// <param name="view">The view to create dimensions in.</param>
        /// <param name="buildingFootprints">List of building footprints to dimension.</param>
        /// <param name="settings">Dimension settings.</param>
        /// <param name="warnings">Output list of warning messages.</param>
        /// <returns>List of successfully created dimension requests.</returns>
        public static List<DimensionRequest> GenerateDimensions(
            Document document,
            View view,
            List<BuildingFootprint> buildingFootprints,
            ExteriorDimensionSettings settings,
            out List<string> warnings)
        {
            // warnings is assigned before any check, so callers always get a non-null list, even
            // on an early return. The side and segment routines append their messages to it.
            warnings = new List<string>();
            var allPlacements = new List<DimensionRequest>();

            // A null document, view or footprint list returns an empty result and adds no warning.
            if (document == null || view == null || buildingFootprints == null)
            {
                return allPlacements;
            }

            // Get settings
            double offsetDistance = settings.ConvertToFeet(settings.FirstOffsetValue);
            // Both settings are converted to feet once and shared by every side and segment.
            // offsetDistance is the gap from the outer face to a side's first line, and
            // baseSpacing is added for each line already placed on that side. Example: offset 2.0
            // and spacing 1.5 put a side's first, second and third lines at 2.0, 3.5 and 5.0 feet
            // out.
            double baseSpacing = settings.ConvertToFeet(settings.DimensionSpacing);

            // Iterate through each building footprint
            foreach (var footprint in buildingFootprints)
            {
                // A footprint without segments is skipped entirely, with no side lines, no slanted
                // lines and no warning.
                if (footprint.Segments == null || footprint.Segments.Count == 0)
                    continue;

                // North side (horizontal, positioned at maximum Y)
                CreateBuildingSideDimension(
                    document, view, footprint, FacadeSide.North,
                    settings, offsetDistance, baseSpacing,
                    allPlacements, warnings);

                // South side (horizontal, positioned at minimum Y)
                CreateBuildingSideDimension(
                    document, view, footprint, FacadeSide.South,
                    settings, offsetDistance, baseSpacing,
                    allPlacements, warnings);

                // East side (vertical, positioned at maximum X)
                CreateBuildingSideDimension(
                    document, view, footprint, FacadeSide.East,
                    settings, offsetDistance, baseSpacing,
                    allPlacements, warnings);

                // West side (vertical, positioned at minimum X)
                CreateBuildingSideDimension(
                    document, view, footprint, FacadeSide.West,
                    settings, offsetDistance, baseSpacing,
                    allPlacements, warnings);

                // Also handle diagonal facade segments beyond the four main sides
                foreach (var segment in footprint.Segments
                    .Where(s => Math.Abs(s.Direction.X) > 0.05 && Math.Abs(s.Direction.Y) > 0.05 && s.Length >= 1.0)
                    .ToList())
                {
                    // A segment qualifies when both components of its unit direction exceed 0.05
                    // in magnitude (more than about 2.9 degrees off either axis) and it is at
                    // least 1 foot long. It stays in footprint.Segments, so the side routines
                    // still see it through GetOutwardSide. ToList takes a snapshot of the filtered
                    // segments before any call runs.
                    CreateSegmentDimensions(
                        document, view, footprint, segment,
                        settings, offsetDistance, baseSpacing,
                        allPlacements, warnings);
                }
            }

            // Avoid overlapping dimensions
            DimensionGeometry.ShiftOverlappingDimensions(document, view, allPlacements, settings.AutoAvoidOverlap);

            // ShiftOverlappingDimensions runs once, after every footprint, so it sees the requests
            // from all buildings together. The same list object is then returned.
            return allPlacements;
        }

        #endregion

        #region Building Side Dimension Creation

        /// <summary>
        /// Creates dimensions for an entire side of a building (North, South, East or West).
        /// </summary>
        private static void CreateBuildingSideDimension(
            Document document,
            View view,
            BuildingFootprint footprint,
            FacadeSide facadeSide,
            ExteriorDimensionSettings settings,
            double offsetDistance,
            double baseSpacing,
            List<DimensionRequest> allPlacements,
            List<string> warnings)
        {
            // offsetSign pushes the line away from the building: +1 for North and East (toward
            // larger Y or X), -1 for South and West. targetZ puts every line at the elevation of
            // the footprint centre, or at 0 when Center is null.
            bool isHorizontalDimension; // true = measure along X axis
            XYZ dimensionDirection;
            double offsetSign;
            double targetZ = footprint.Center != null ? footprint.Center.Z : 0.0;

            // Any FacadeSide value other than the first three falls to the default branch and is
            // handled as West.
            switch (facadeSide)
            {
                case FacadeSide.North:
                    isHorizontalDimension = true;
                    dimensionDirection = XYZ.BasisX; // Dimension lines run horizontally (along X)
                    offsetSign = 1.0;
                    break;
                case FacadeSide.South:
                    isHorizontalDimension = true;
                    dimensionDirection = XYZ.BasisX; // Dimension lines run horizontally (along X)
                    offsetSign = -1.0;
                    break;
                case FacadeSide.East:
                    isHorizontalDimension = false;
                    dimensionDirection = XYZ.BasisY; // Dimension lines run vertically (along Y)
                    offsetSign = 1.0;
                    break;
                case FacadeSide.West:
                default:
                    isHorizontalDimension = false;
                    dimensionDirection = XYZ.BasisY; // Dimension lines run vertically (along Y)
                    offsetSign = -1.0;
                    break;
            }

            // Start is the outermost face at the low end of the axis and end the outermost at the
            // high end. Both calls scan all footprint walls, not only this side's walls. North and
            // South therefore share the same two extremes, and so do East and West.
            var startResult = FindOuterFaceReferences(document, footprint, isHorizontalDimension, true, settings, view);
            var endResult = FindOuterFaceReferences(document, footprint, isHorizontalDimension, false, settings, view);
            // If either extreme is missing, a warning is formatted from a Resources2.Messages
            // pattern with the side name. The whole side is then skipped, including its overall
            // dimension.
            if (startResult == null || endResult == null)
            {
                warnings.Add(string.Format(Resources2.Messages.khm(), facadeSide));
                return;
            }

            Reference startRef = startResult.Item1;
            double startCoord = startResult.Item2;
            // Item3 is an alternative reference at the same position; when it is null the primary
            // is reused. Later sections build a fallback array only when a fallback differs from
            // its primary.
            Reference startFallbackRef = startResult.Item3 ?? startResult.Item1;
            Reference endRef = endResult.Item1;
            double endCoord = endResult.Item2;
            Reference endFallbackRef = endResult.Item3 ?? endResult.Item1;

            // Spans under 0.5 feet are dropped without a warning. Example: start 12.0 and end 12.3
            // give 0.3, so this side produces nothing. An end that lies before the start also ends
            // here.
            if (endCoord - startCoord < 0.5)
                return;

            // offsetSign > 0 selects the baseline on the dimensioned side: maximum Y for North,
            // minimum Y for South, maximum X for East, minimum X for West. All four chains of this
            // side are offset from this single value.
            double outerFaceCoordinate = FindOuterFaceCoordinate(document, footprint, isHorizontalDimension, offsetSign > 0);

            // Get segments on this side
            var sideSegments = footprint.Segments.Where(s => GetOutwardSide(s, footprint.Center) == facadeSide).ToList();
            // placedDimensionCount counts the requests built for this side in section order
            // (openings, grids, wall breaks, overall) and sets the offset of the next line. It
            // advances after AddPlacementIfValid whether or not the request was kept, so a
            // rejected duplicate still uses up its offset slot.
            int placedDimensionCount = 0;

            // 1. Openings (Doors and Windows)
            if (settings.OpeningDimensionsEnabled && sideSegments.Count > 0)
            {
                // This gathers every opening on the side's segments before the host-wall direction
                // filter. A slanted segment classified to this side contributes its openings here
                // too, and they are tested below.
                var allOpenings = sideSegments.SelectMany(s => s.Openings).ToList();

                var openings = new List<FacadeOpeningInfo>();
                foreach (var op in allOpenings)
                {
                    // The host wall comes from the opening itself (HostWall, then the family
                    // host). Failing that, the first associated wall of the segment that lists the
                    // opening stands in, so the direction test has a wall whenever that segment
                    // has one.
                    Wall openingWall = GetOpeningWall(op);
                    if (openingWall == null)
                    {
                        var seg = sideSegments.FirstOrDefault(s => s.Openings.Contains(op));
                        openingWall = seg?.AssociatedWalls.FirstOrDefault();
                    }

                    bool isOpeningOnSide = true;
                    bool checkedHostWall = false;
                    // The opening is kept only if its wall runs along the measuring axis: the unit
                    // direction's component on that axis must exceed 0.8, which is about 37
                    // degrees or less off the axis. Example: on North, a wall along (0.6, 0.8) has
                    // X = 0.6, so its openings are dropped. A wall without a bound location curve
                    // leaves the opening in.
                    if (openingWall != null)
                    {
                        var wallCurve = openingWall.Location as LocationCurve;
                        if (wallCurve != null && wallCurve.Curve != null && wallCurve.Curve.IsBound)
                        {
                            XYZ wallDir = (wallCurve.Curve.GetEndPoint(1) - wallCurve.Curve.GetEndPoint(0)).Normalize();
                            if (isHorizontalDimension)
                            {
                                if (Math.Abs(wallDir.X) <= 0.8) isOpeningOnSide = false;
                            }
                            else
                            {
                                if (Math.Abs(wallDir.Y) <= 0.8) isOpeningOnSide = false;
                            }
                            checkedHostWall = true;
                        }
                    }

                    // This runs only when no host wall could be tested. An opening that is itself
                    // a Wall is checked by its own location curve with the same 0.8 rule; any
                    // other opening without a usable wall is kept.
                    if (!checkedHostWall)
                    {
                        var opWallCurve = op.OpeningElement as Wall;
                        if (opWallCurve != null)
                        {
                            var wallCurve = opWallCurve.Location as LocationCurve;
                            if (wallCurve != null && wallCurve.Curve != null && wallCurve.Curve.IsBound)
                            {
                                XYZ wallDir = (wallCurve.Curve.GetEndPoint(1) - wallCurve.Curve.GetEndPoint(0)).Normalize();
                                if (isHorizontalDimension)
                                {
                                    if (Math.Abs(wallDir.X) <= 0.8) isOpeningOnSide = false;
                                }
                                else
                                {
                                    if (Math.Abs(wallDir.Y) <= 0.8) isOpeningOnSide = false;
                                }
                            }
                        }
                    }

                    if (isOpeningOnSide)
                    {
                        openings.Add(op);
                    }
                }

                // With no accepted opening, the whole opening chain is skipped, and so are the
                // wall breaks it would have carried.
                if (openings.Count > 0)
                {
                    // The chain always starts with the two extreme faces, so its pieces add up to
                    // the overall width. Opening edges and, optionally, wall breaks are inserted
                    // between them.
                    var openingChain = new List<DimensionAnchor>
                    {
                        new DimensionAnchor { Coord = startCoord, Reference = startRef, Description = Resources2.Messages.khn() },
                        new DimensionAnchor { Coord = endCoord, Reference = endRef, Description = Resources2.Messages.kho() }
                    };

                    bool hasFullWidthGridLine = false;
                    // The distinct walls of this side's segments are passed as context to the
                    // reference search for every opening.
                    var sideWalls = sideSegments.SelectMany(s => s.AssociatedWalls).Distinct().ToList();

                    foreach (var opening in openings)
                    {
                        // The host is resolved the same way as in the filter above.
                        // GetOpeningReferences returns null for element types it does not handle,
                        // and then the opening adds nothing.
                        Wall openingWall = GetOpeningWall(opening);
                        if (openingWall == null)
                        {
                            var seg = sideSegments.FirstOrDefault(s => s.Openings.Contains(opening));
                            openingWall = seg?.AssociatedWalls.FirstOrDefault();
                        }

                        var openingRefs = GetOpeningReferences(opening, openingWall, dimensionDirection, sideWalls);
                        if (openingRefs != null && openingRefs.Item1 != null && openingRefs.Item2 != null)
                        {
                            // The position along the axis comes from the location point, then
                            // CenterPoint, then the origin. A width that is not positive falls
                            // back to a half-width of 1.5. Example: centre X 14.0 and width 3.0
                            // put the edges at 12.5 and 15.5.
                            var location = opening.OpeningElement.Location as LocationPoint;
                            XYZ openingCenter = location != null
                                ? location.Point
                                : opening.CenterPoint ?? XYZ.Zero;

                            double openingPosition = isHorizontalDimension ? openingCenter.X : openingCenter.Y;
                            double halfWidth = opening.Width > 0 ? opening.Width / 2.0 : 1.5;

                            var leftRef = openingRefs.Item1;
                            var rightRef = openingRefs.Item2;

                            // When HandOrientation points against dimensionDirection (negative dot
                            // product), the two references are swapped before being tied to
                            // leftCoord and rightCoord. Any exception while reading it keeps the
                            // order as returned.
                            try
                            {
                                var famInstOpening = opening.OpeningElement as FamilyInstance;
                                if (famInstOpening != null && famInstOpening.HandOrientation.DotProduct(dimensionDirection) < 0)
                                {
                                    leftRef = openingRefs.Item2;
                                    rightRef = openingRefs.Item1;
                                }
                            }
                            catch { }

                            double leftCoord = openingPosition - halfWidth;
                            double rightCoord = openingPosition + halfWidth;

                            // An opening that is itself a Wall takes its edges from the ends of
                            // its location curve projected onto the axis, instead of centre plus
                            // or minus half-width.
                            var openingWallElementOpening = opening.OpeningElement as Wall;
                            if (openingWallElementOpening != null)
                            {
                                var locCurveOpening = openingWallElementOpening.Location as LocationCurve;
                                if (locCurveOpening != null && locCurveOpening.Curve != null && locCurveOpening.Curve.IsBound)
                                {
                                    XYZ oStart = locCurveOpening.Curve.GetEndPoint(0);
                                    XYZ oEnd = locCurveOpening.Curve.GetEndPoint(1);

                                    double oStartAlong = isHorizontalDimension ? oStart.X : oStart.Y;
                                    double oEndAlong = isHorizontalDimension ? oEnd.X : oEnd.Y;
                                    leftCoord = Math.Min(oStartAlong, oEndAlong);
                                    rightCoord = Math.Max(oStartAlong, oEndAlong);
                                }
                            }

                            // Openings fully inside the span, with 0.05 feet of clearance at each
                            // end, add both edges. Otherwise only openings whose category equals
                            // the Resources2.Messages.kfl() string add whichever edges lie inside,
                            // and all others are dropped. Example: start 0, end 30, edges 0.02 and
                            // 10: the left edge fails 0.02 > 0.05, so only the right edge at 10 is
                            // added.
                            if (leftCoord > startCoord + 0.05 && rightCoord < endCoord - 0.05)
                            {
                                openingChain.Add(new DimensionAnchor { Coord = leftCoord, Reference = leftRef, Description = Resources2.Messages.khp() });
                                openingChain.Add(new DimensionAnchor { Coord = rightCoord, Reference = rightRef, Description = Resources2.Messages.khq() });
                            }
                            else if (opening.OpeningCategory == Resources2.Messages.kfl())
                            {
                                if (leftCoord > startCoord + 0.05)
                                {
                                    openingChain.Add(new DimensionAnchor { Coord = leftCoord, Reference = leftRef, Description = Resources2.Messages.khp() });
                                }
                                if (rightCoord < endCoord - 0.05)
                                {
                                    openingChain.Add(new DimensionAnchor { Coord = rightCoord, Reference = rightRef, Description = Resources2.Messages.khq() });
                                }
                                // The flag is set when both edges lie within 0.1 feet of the
                                // building ends. This lets the chain pass the next test with only
                                // two anchors.
                                if (Math.Abs(leftCoord - startCoord) <= 0.1 && Math.Abs(rightCoord - endCoord) <= 0.1)
                                {
                                    hasFullWidthGridLine = true;
                                }
                            }
                        }
                    }

                    // With this option on, breaks are searched on all footprint walls (only those
                    // with a structural layer when IgnoreFinishLayers is set). A break is kept
                    // when it lies more than 0.1 feet inside the span.
                    if (settings.IncludeWallBreaksInOpeningsDimensions)
                    {
                        var cleanList = new List<Wall>();
                        if (footprint.AllWalls != null)
                        {
                            foreach (var w in footprint.AllWalls)
                            {
                                if (w != null)
                                {
                                    if (!settings.IgnoreFinishLayers || FacadeAnalyzer.HasStructuralLayer(w))
                                    {
                                        cleanList.Add(w);
                                    }
                                }
                            }
                        }

                        var shopfronts = CalculateRelevantWallWidthBreaks(document, footprint, cleanList, facadeSide, isHorizontalDimension, dimensionDirection, startCoord, endCoord, targetZ, settings, view);
                        if (shopfronts != null && shopfronts.Count > 0)
                        {
                            foreach (var sf in shopfronts)
                            {
                                if (sf.Coord > startCoord + 0.1 && sf.Coord < endCoord - 0.1)
                                {
                                    openingChain.Add(sf);
                                }
                            }
                        }
                    }

                    // A chain needs at least three distinct anchors (one interior point) unless
                    // the full-width flag allows two. The reference array must still hold three
                    // before a request is built.
                    var sortedChain = SortAndDeduplicateDimensionReferences(openingChain, document);
                    if (sortedChain.Count >= 3 || (hasFullWidthGridLine && sortedChain.Count == 2))
                    {
                        // Example: with offset 2.0, spacing 1.5 and no earlier line on this side,
                        // this line sits 2.0 feet beyond the outer face.
                        double lineOffsetDist = offsetDistance + (placedDimensionCount * baseSpacing);
                        var dimensionLine = TryCreateSideDimensionLine(startCoord, endCoord, outerFaceCoordinate, lineOffsetDist, offsetSign, isHorizontalDimension, targetZ);
                        if (dimensionLine != null)
                        {
                            var refArray = ConvertReferencesToReferenceArray(sortedChain);
                            if (refArray.Size >= 3)
                            {
                                ReferenceArray fallbackRefArray = null;
                                // A parallel array is built only when a start or end fallback
                                // differs from its primary. Anchors using the primary start or end
                                // reference get the fallback instead; all others are copied
                                // unchanged, so order and count match the main array.
                                if (startFallbackRef != startRef || endFallbackRef != endRef)
                                {
                                    var fallbackChain = new List<DimensionAnchor>();
                                    foreach (var pt in sortedChain)
                                    {
                                        Reference fallbackRef = pt.Reference;
                                        if (fallbackRef == startRef) fallbackRef = startFallbackRef;
                                        else if (fallbackRef == endRef) fallbackRef = endFallbackRef;

                                        fallbackChain.Add(new DimensionAnchor
                                        {
                                            Coord = pt.Coord,
                                            Reference = fallbackRef,
                                            Description = pt.Description
                                        });
                                    }
                                    fallbackRefArray = ConvertReferencesToReferenceArray(fallbackChain);
                                }

                                var placement = new DimensionRequest
                                {
                                    DimensionLine = dimensionLine,
                                    References = refArray,
                                    FallbackReferences = fallbackRefArray,
                                    Description = string.Format(Resources2.Messages.khr(), facadeSide)
                                };
                                AddPlacementIfValid(allPlacements, placement, document, view, settings);
                                placedDimensionCount++;
                            }
                        }
                    }
                }
            }

            // 2. Grid references
            if (settings.GridDimensionsEnabled && footprint.RelevantGrids != null && footprint.RelevantGrids.Count > 0)
            {
                // North and South measure along X, so they use grids that run mostly along Y and
                // therefore cross the X axis. East and West use the grids that run along X.
                var sideGrids = footprint.RelevantGrids
                    .Where(g => isHorizontalDimension ? IsYAlignedGrid(g) : IsXAlignedGrid(g))
                    .ToList();

                if (sideGrids.Count >= 1)
                {
                    var gridPositions = new List<DimensionAnchor>();
                    // A grid may lie up to 3 feet beyond either extreme and still count; its
                    // position is the midpoint of its curve on the measuring axis. Grids with an
                    // unbound curve, or for which GetGridReference returns null, are skipped.
                    double gridTolerance = 3.0;

                    foreach (var grid in sideGrids)
                    {
                        Curve curve = grid.Curve;
                        if (curve == null || !curve.IsBound) continue;
                        XYZ midPt = (curve.GetEndPoint(0) + curve.GetEndPoint(1)) / 2.0;
                        double gridCoord = isHorizontalDimension ? midPt.X : midPt.Y;

                        if (gridCoord >= startCoord - gridTolerance && gridCoord <= endCoord + gridTolerance)
                        {
                            Reference gridRef = WallReferenceFinder.GetGridReference(grid);
                            if (gridRef != null)
                            {
                                gridPositions.Add(new DimensionAnchor
                                {
                                    Coord = gridCoord,
                                    Reference = gridRef,
                                    Description = grid.Name
                                });
                            }
                        }
                    }

                    var sortedGrids = gridPositions.OrderBy(c => c.Coord).ToList();
                    if (sortedGrids.Count > 0)
                    {
                        // gridOnly is the deduplicated set of grids alone. It becomes an
                        // alternative array only when it has at least two members.
                        var gridOnly = SortAndDeduplicateDimensionReferences(sortedGrids, document);
                        ReferenceArray gridOnlyArray = null;
                        if (gridOnly.Count >= 2)
                        {
                            gridOnlyArray = ConvertReferencesToReferenceArray(gridOnly);
                        }

                        var gridChain = new List<DimensionAnchor>();
                        // The extremes bracket the grids unless a grid already sits at them. Start
                        // is added when the first grid lies more than 0.05 feet past it, end when
                        // the last grid lies more than 0.05 short of it, and both whenever there
                        // is a single grid. Example: start 0, end 40 and grids at 0.02, 20 and 40
                        // give a chain of the three grids only; a grid at -2 also suppresses the
                        // start anchor.
                        if (sortedGrids.First().Coord - startCoord > 0.05 || sortedGrids.Count == 1)
                        {
                            gridChain.Add(new DimensionAnchor { Coord = startCoord, Reference = startRef, Description = Resources2.Messages.khn() });
                        }
                        gridChain.AddRange(sortedGrids);
                        double lastGridCoord = sortedGrids.Last().Coord;
                        if (endCoord - lastGridCoord > 0.05 || sortedGrids.Count == 1)
                        {
                            gridChain.Add(new DimensionAnchor { Coord = endCoord, Reference = endRef, Description = Resources2.Messages.kho() });
                        }

                        var sortedGridChain = SortAndDeduplicateDimensionReferences(gridChain, document);
                        ReferenceArray gridRefArray = null;
                        ReferenceArray gridFallbackArray = null;
                        // The combined chain is used when it has two or more anchors, with the
                        // grid-only array as its fallback only if the sizes differ. If
                        // deduplication leaves the chain below two, the grid-only array is used
                        // directly.
                        if (sortedGridChain.Count >= 2)
                        {
                            gridRefArray = ConvertReferencesToReferenceArray(sortedGridChain);
                            if (gridOnlyArray != null && gridOnlyArray.Size >= 2 && gridRefArray.Size != gridOnlyArray.Size)
                            {
                                gridFallbackArray = gridOnlyArray;
                            }
                        }
                        else if (gridOnlyArray != null && gridOnlyArray.Size >= 2)
                        {
                            gridRefArray = gridOnlyArray;
                        }

                        // Unlike the opening chain, a grid line needs only two references.
                        if (gridRefArray != null && gridRefArray.Size >= 2)
                        {
                            double lineOffsetDist = offsetDistance + (placedDimensionCount * baseSpacing);
                            var gridLine = TryCreateSideDimensionLine(startCoord, endCoord, outerFaceCoordinate, lineOffsetDist, offsetSign, isHorizontalDimension, targetZ);
                            if (gridLine != null)
                            {
                                var gridPlacement = new DimensionRequest
                                {
                                    DimensionLine = gridLine,
                                    References = gridRefArray,
                                    FallbackReferences = gridFallbackArray,
                                    Description = string.Format(Resources2.Messages.khs(), facadeSide)
                                };
                                AddPlacementIfValid(allPlacements, gridPlacement, document, view, settings);
                                placedDimensionCount++;
                            }
                        }
                    }
                }
            }

            // 3. Wall breaks along the facade
            if (settings.SegmentDimensionsEnabled)
            {
                var wallBreakRefs = new List<DimensionAnchor>
                {
                    new DimensionAnchor { Coord = startCoord, Reference = startRef, Description = Resources2.Messages.khn() },
                    new DimensionAnchor { Coord = endCoord, Reference = endRef, Description = Resources2.Messages.kho() }
                };

                // Candidates are the footprint walls, minus those whose type function is Interior
                // and, when IgnoreFinishLayers is set, those without a structural layer. Walls
                // with no type are kept.
                var allFootprintWalls = new List<Wall>();
                if (footprint.AllWalls != null)
                {
                    foreach (var w in footprint.AllWalls)
                    {
                        if (w.WallType == null || w.WallType.Function != WallFunction.Interior)
                        {
                            if (settings == null || !settings.IgnoreFinishLayers || FacadeAnalyzer.HasStructuralLayer(w))
                            {
                                allFootprintWalls.Add(w);
                            }
                        }
                    }
                }

                try
                {
                    // The view-scoped collector adds the walls visible in the view, under the same
                    // filters. A wall already in the list is skipped by Id. If the collection
                    // throws, only the footprint walls are used.
                    var coll = new FilteredElementCollector(document, view.Id).OfClass(typeof(Wall)).Cast<Wall>().ToList();
                    foreach (var w in coll)
                    {
                        if (w.WallType == null || w.WallType.Function != WallFunction.Interior)
                        {
                            if (settings == null || !settings.IgnoreFinishLayers || FacadeAnalyzer.HasStructuralLayer(w))
                            {
                                if (!allFootprintWalls.Any(x => x.Id == w.Id))
                                    allFootprintWalls.Add(w);
                            }
                        }
                    }
                }
                catch { }

                // Only breaks more than 1.25 feet inside each extreme are kept, the same margin
                // CalculateRelevantWallWidthBreaks applies to its candidates.
                var wallBreakList = CalculateRelevantWallWidthBreaks(document, footprint, allFootprintWalls, facadeSide, isHorizontalDimension, dimensionDirection, startCoord, endCoord, targetZ, settings, view);
                if (wallBreakList != null && wallBreakList.Count > 0)
                {
                    foreach (var wb in wallBreakList)
                    {
                        if (wb.Coord > startCoord + 1.25 && wb.Coord < endCoord - 1.25)
                        {
                            wallBreakRefs.Add(wb);
                        }
                    }
                }

                // The merge keeps the first anchor of any run closer than 1.25 feet to the last
                // kept one, so the start wins over a nearby break. Example: anchors 0, 10.0, 10.9
                // and 30 keep 0, 10.0 and 30. An anchor within 0.05 of endCoord replaces its kept
                // neighbour instead of being skipped, so the end face always survives.
                var finalSorted = wallBreakRefs.Where(r => r != null && r.Reference != null).OrderBy(r => r.Coord).ToList();
                var finalDeduped = new List<DimensionAnchor>();

                foreach (var r in finalSorted)
                {
                    if (finalDeduped.Count > 0)
                    {
                        double prevCoord = finalDeduped.Last().Coord;
                        if (Math.Abs(r.Coord - prevCoord) < 1.25)
                        {
                            if (Math.Abs(r.Coord - endCoord) < 0.05)
                            {
                                finalDeduped[finalDeduped.Count - 1] = r;
                            }
                            continue;
                        }
                    }
                    finalDeduped.Add(r);
                }

                // A final pass removes repeated references. At least three anchors (one step) are
                // needed for a wall-break line.
                var deduplicatedWallBreakRefs = SortAndDeduplicateDimensionReferences(finalDeduped, document);
                if (deduplicatedWallBreakRefs.Count >= 3)
                {
                    double lineOffsetDist = offsetDistance + (placedDimensionCount * baseSpacing);
                    var dimensionLine = TryCreateSideDimensionLine(startCoord, endCoord, outerFaceCoordinate, lineOffsetDist, offsetSign, isHorizontalDimension, targetZ);

                    if (dimensionLine != null)
                    {
                        var refArray = ConvertReferencesToReferenceArray(deduplicatedWallBreakRefs);
                        if (refArray.Size >= 3)
                        {
                            ReferenceArray fallbackRefArray = null;
                            // The fallback array is built the same way as in the opening chain:
                            // only the start and end references are swapped.
                            if (startFallbackRef != startRef || endFallbackRef != endRef)
                            {
                                var fallbackChain = new List<DimensionAnchor>();
                                foreach (var pt in deduplicatedWallBreakRefs)
                                {
                                    Reference fallbackRef = pt.Reference;
                                    if (fallbackRef == startRef) fallbackRef = startFallbackRef;
                                    else if (fallbackRef == endRef) fallbackRef = endFallbackRef;

                                    fallbackChain.Add(new DimensionAnchor
                                    {
                                        Coord = pt.Coord,
                                        Reference = fallbackRef,
                                        Description = pt.Description
                                    });
                                }
                                fallbackRefArray = ConvertReferencesToReferenceArray(fallbackChain);
                            }

                            var placementMid = new DimensionRequest
                            {
                                DimensionLine = dimensionLine,
                                References = refArray,
                                FallbackReferences = fallbackRefArray,
                                Description = string.Format(Resources2.Messages.kht(), facadeSide)
                            };

                            AddPlacementIfValid(allPlacements, placementMid, document, view, settings);

                            placedDimensionCount++;
                        }
                    }
                }
            }

            // 4. Overall dimension between the building's outer extremes
            if (settings.OverallDimensionsEnabled)
            {
                // The overall chain is just the two extremes. If both share a stable
                // representation, deduplication leaves one anchor and no overall line is made.
                var overallSorted = SortAndDeduplicateDimensionReferences(new List<DimensionAnchor>
                {
                    new DimensionAnchor { Coord = startCoord, Reference = startRef, Description = Resources2.Messages.khu() },
                    new DimensionAnchor { Coord = endCoord, Reference = endRef, Description = Resources2.Messages.khv() }
                }, document);

                if (overallSorted.Count == 2)
                {
                    double lineOffsetDist = offsetDistance + (placedDimensionCount * baseSpacing);
                    var dimensionLine = TryCreateSideDimensionLine(startCoord, endCoord, outerFaceCoordinate, lineOffsetDist, offsetSign, isHorizontalDimension, targetZ);

                    if (dimensionLine != null)
                    {
                        var refArray = ConvertReferencesToReferenceArray(overallSorted);
                        if (refArray.Size == 2)
                        {
                            ReferenceArray fallbackRefArray = null;
                            // The fallback overall array exists only when a start or end fallback
                            // differs from its primary.
                            if (startFallbackRef != startRef || endFallbackRef != endRef)
                            {
                                var fallbackOverallSorted = SortAndDeduplicateDimensionReferences(new List<DimensionAnchor>
                                {
                                    new DimensionAnchor { Coord = startCoord, Reference = startFallbackRef, Description = Resources2.Messages.khu() },
                                    new DimensionAnchor { Coord = endCoord, Reference = endFallbackRef, Description = Resources2.Messages.khv() }
                                }, document);
                                fallbackRefArray = ConvertReferencesToReferenceArray(fallbackOverallSorted);
                            }

                            var placementFinal = new DimensionRequest
                            {
                                DimensionLine = dimensionLine,
                                References = refArray,
                                FallbackReferences = fallbackRefArray,
                                Description = string.Format(Resources2.Messages.khw(), facadeSide)
                            };
                            AddPlacementIfValid(allPlacements, placementFinal, document, view, settings);

                            placedDimensionCount++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the outermost wall face along the measuring axis at the start or end of the building.
        /// Returns the face reference, its coordinate and a fallback reference.
        /// </summary>
        public static Tuple<Reference, double, Reference> FindOuterFaceReferences(
            Document document,
            BuildingFootprint footprint,
            bool isHorizontal,
            bool isStart,
            ExteriorDimensionSettings settings = null,
            View view = null)
        {
            // The method scans the solids of all footprint walls for vertical planar faces
            // (|normal.Z| ≤ 0.1) that face outward at the requested end. For the start, the normal
            // component on the axis must be below -0.6; for the end, above 0.6. The extreme Origin
            // coordinate wins: smallest for the start, largest for the end.
            Reference bestRef = null;
            double bestCoord = isStart ? double.MaxValue : double.MinValue;
            Reference bestFallbackRef = null;

            if (footprint == null || footprint.AllWalls == null)
                return null;

            // ComputeReferences is set so that face.Reference is filled in and usable for
            // dimensioning. Non-visible geometry is left out.
            Options options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };
            foreach (Wall wall in footprint.AllWalls)
            {
                if (wall == null) continue;
                // With IgnoreFinishLayers set, walls without a structural layer are skipped. Each
                // face coordinate is moved inward by GetThicknessBeforeCore: added at the start,
                // subtracted at the end. Example: a start face at X = -0.3 with 0.1 of finish is
                // recorded at -0.2.
                if (settings != null && settings.IgnoreFinishLayers && !FacadeAnalyzer.HasStructuralLayer(wall)) continue;

                GeometryElement geometry = null;
                // Any exception while reading geometry is swallowed, and that wall is skipped.
                try { geometry = wall.get_Geometry(options); } catch { }
                if (geometry == null) continue;

                double finishThickness = settings != null && settings.IgnoreFinishLayers ? FacadeAnalyzer.GetThicknessBeforeCore(wall) : 0.0;

                foreach (GeometryObject obj in geometry)
                {
                    var solid = obj as Solid;
                    if (solid == null || solid.Faces.Size == 0) continue;

                    foreach (Face face in solid.Faces)
                    {
                        var planarFace = face as PlanarFace;
                        if (planarFace == null || Math.Abs(planarFace.FaceNormal.Z) > 0.1) continue;

                        double normal = isHorizontal ? planarFace.FaceNormal.X : planarFace.FaceNormal.Y;
                        if (isStart ? normal < -0.6 : normal > 0.6)
                        {
                            double origin = isHorizontal ? planarFace.Origin.X : planarFace.Origin.Y;
                            // Only the coordinate is shifted; the reference stays the face that
                            // was found. The fallback slot receives the same face reference.
                            double coord = isStart ? origin + finishThickness : origin - finishThickness;
                            if (isStart ? coord < bestCoord : coord > bestCoord)
                            {
                                bestCoord = coord;
                                bestRef = face.Reference;
                                bestFallbackRef = face.Reference;
                            }
                        }
                    }
                }
            }

            if (bestRef != null)
                return Tuple.Create(bestRef, bestCoord, bestFallbackRef);

            // Fallback: probe the walls at the footprint's bounding corner
            double fallbackCoord = isHorizontal
                ? (isStart ? footprint.MinExtent.X : footprint.MaxExtent.X)
                : (isStart ? footprint.MinExtent.Y : footprint.MaxExtent.Y);

            // When no face qualifies, the coordinate becomes the footprint extent at that end.
            // Each wall is then probed at the matching MinExtent or MaxExtent corner, at Center.Z,
            // for an edge reference within 3.0. The first wall that returns one supplies both
            // references; if none does, the result is null.
            foreach (Wall wall in footprint.AllWalls)
            {
                XYZ probe = isHorizontal
                    ? new XYZ(fallbackCoord, isStart ? footprint.MinExtent.Y : footprint.MaxExtent.Y, footprint.Center.Z)
                    : new XYZ(isStart ? footprint.MinExtent.X : footprint.MaxExtent.X, fallbackCoord, footprint.Center.Z);
                Reference reference = WallReferenceFinder.GetEdgeReference(wall, probe, null, 3.0);
                if (reference != null)
                    return Tuple.Create(reference, fallbackCoord, reference);
            }

            return null;
        }

        /// <summary>
        /// Finds the outermost wall face coordinate perpendicular to the measuring axis.
        /// </summary>
        public static double FindOuterFaceCoordinate(Document document, BuildingFootprint footprint, bool isHorizontal, bool isMax)
        {
            // This is the same face scan, but across the measuring axis. For a horizontal
            // measurement it takes faces with normal Y above 0.6 (isMax) or below -0.6 and keeps
            // the largest or smallest Origin.Y; a vertical measurement uses X. It applies no
            // finish-layer filter or shift and computes no references.
            double best = isMax ? double.MinValue : double.MaxValue;
            if (footprint == null || footprint.AllWalls == null)
            {
                if (isHorizontal)
                    return isMax ? footprint.MaxExtent.Y : footprint.MinExtent.Y;
                return isMax ? footprint.MaxExtent.X : footprint.MinExtent.X;
            }

            Options options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false };
            foreach (Wall wall in footprint.AllWalls)
            {
                if (wall == null) continue;

                GeometryElement geometry = null;
                try { geometry = wall.get_Geometry(options); } catch { }
                if (geometry == null) continue;

                foreach (GeometryObject obj in geometry)
                {
                    var solid = obj as Solid;
                    if (solid == null || solid.Faces.Size == 0) continue;

                    foreach (Face face in solid.Faces)
                    {
                        var planarFace = face as PlanarFace;
                        if (planarFace == null || Math.Abs(planarFace.FaceNormal.Z) >= 0.1) continue;

                        if (isHorizontal)
                        {
                            if (isMax ? planarFace.FaceNormal.Y > 0.6 : planarFace.FaceNormal.Y < -0.6)
                            {
                                double coord = planarFace.Origin.Y;
                                if (isMax ? coord > best : coord < best) best = coord;
                            }
                        }
                        else if (isMax ? planarFace.FaceNormal.X > 0.6 : planarFace.FaceNormal.X < -0.6)
                        {
                            double coord = planarFace.Origin.X;
                            if (isMax ? coord > best : coord < best) best = coord;
                        }
                    }
                }
            }

            // best still holds its starting sentinel when no face matched. In that case the
            // footprint extent on that side is returned.
            if (isMax ? best > double.MinValue : best < double.MaxValue)
                return best;

            if (isHorizontal)
                return isMax ? footprint.MaxExtent.Y : footprint.MinExtent.Y;
            return isMax ? footprint.MaxExtent.X : footprint.MinExtent.X;
        }

        /// <summary>
        /// Determines to which side of the building a facade segment faces.
        /// </summary>
        public static FacadeSide GetOutwardSide(FacadeSegmentInfo segment, XYZ buildingCenter)
        {
            // The normal is the segment direction turned 90 degrees in plan, flipped if it points
            // toward the building centre, and classified by its larger component; ties go to North
            // or South. Example: segment (0,10)-(20,10) with centre (10,5): normal (0,1), toCenter
            // (0,-1), dot -1, no flip, so North. An outward normal at exactly 45 degrees also maps
            // to North or South.
            XYZ dir = (segment.EndPoint - segment.StartPoint).Normalize();
            XYZ normal = new XYZ(-dir.Y, dir.X, 0).Normalize();
            XYZ segMid = (segment.StartPoint + segment.EndPoint) / 2.0;
            XYZ toCenter = (buildingCenter - segMid).Normalize();
            if (normal.DotProduct(toCenter) > 0) normal = normal.Negate();

            if (Math.Abs(normal.Y) >= Math.Abs(normal.X))
                return normal.Y >= 0 ? FacadeSide.North : FacadeSide.South;
            return normal.X >= 0 ? FacadeSide.East : FacadeSide.West;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// The method finds where the facade on facadeSide steps in depth or changes direction and
        /// returns one anchor per location. It scans each wall's solids, including those inside
        /// geometry instances, for vertical edges (processEdge) and for side faces across the
        /// measuring axis (processFace). Both tests compare against the depth profile from
        /// GetPresumedWallPositionAlongLine. Hits are clustered, then merged, and each cluster
        /// yields the point on the exterior side of its step.
        /// </summary>
        private static List<DimensionAnchor> CalculateRelevantWallWidthBreaks(
            Document document,
            BuildingFootprint footprint,
            List<Wall> segmentWalls,
            FacadeSide facadeSide,
            bool isHorizontal,
            XYZ dir,
            double startCoord,
            double endCoord,
            double targetZ,
            ExteriorDimensionSettings settings = null,
            View view = null)
        {
            var result = new List<DimensionAnchor>();
            if (segmentWalls == null || footprint == null) return result;

            // Opening centers and widths, faces and edges there are skipped
            var openingSplits = new List<Tuple<XYZ, double>>();
            // Opening positions are collected from every segment of the footprint, not only this
            // side, with the width defaulting to 2 feet. An edge or face whose plan distance to an
            // opening centre is within half that width plus 0.2 is ignored, so jambs don't count
            // as steps. Example: a width of 3.0 excludes points within 1.7 of the centre.
            if (footprint.Segments != null)
            {
                foreach (var seg in footprint.Segments)
                {
                    if (seg.Openings == null) continue;
                    foreach (var op in seg.Openings)
                    {
                        if (op.OpeningElement == null) continue;
                        double splitWidth = op.Width > 0 ? op.Width : 2.0;
                        var locPoint = op.OpeningElement.Location as LocationPoint;
                        XYZ splitCenter = locPoint != null ? locPoint.Point : op.CenterPoint;
                        if (splitCenter != null)
                        {
                            openingSplits.Add(Tuple.Create(splitCenter, splitWidth));
                        }
                    }
                }
            }

            // References are computed so that each edge and face found can anchor a dimension.
            Options opt = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };
            var edgeBreaks = new List<Tuple<double, double, Reference, Wall>>();
            var faceBreaks = new List<Tuple<double, double, Reference, double>>();

            foreach (var w in segmentWalls)
            {
                if (w == null) continue;
                if (settings != null && settings.IgnoreFinishLayers && !FacadeAnalyzer.HasStructuralLayer(w)) continue;

                GeometryElement geom = null;
                try { geom = w.get_Geometry(opt); } catch { }
                if (geom == null) continue;

                // An edge must pass, in order: have a reference and a bound curve; run within
                // about 26 degrees of vertical (unit Z ≥ 0.9); have its midpoint more than 1.25
                // feet inside the span; lie within 1.1 along the axis of some segment endpoint;
                // and stay clear of openings.
                Action<Edge> processEdge = e =>
                {
                    if (e == null || e.Reference == null) return;
                    Curve c = null;
                    try { c = e.AsCurve(); } catch { }
                    if (c == null || !c.IsBound) return;

                    XYZ p1 = c.GetEndPoint(0);
                    XYZ p2 = c.GetEndPoint(1);
                    if (Math.Abs((p2 - p1).Normalize().Z) < 0.9) return; // Only vertical edges

                    XYZ mid = (p1 + p2) / 2.0;
                    double edgeAlong = isHorizontal ? mid.X : mid.Y;
                    double edgePerp = isHorizontal ? mid.Y : mid.X;
                    if (edgeAlong <= startCoord + 1.25 || edgeAlong >= endCoord - 1.25) return;

                    // Must lie near a footprint segment end
                    if (footprint.Segments == null || !footprint.Segments.Any(s =>
                        Math.Abs((isHorizontal ? s.StartPoint.X : s.StartPoint.Y) - edgeAlong) < 1.1 ||
                        Math.Abs((isHorizontal ? s.EndPoint.X : s.EndPoint.Y) - edgeAlong) < 1.1))
                        return;

                    // Exclude edges at an opening
                    foreach (var split in openingSplits)
                    {
                        double distXY = Math.Sqrt(Math.Pow(mid.X - split.Item1.X, 2) + Math.Pow(mid.Y - split.Item1.Y, 2));
                        if (distXY <= split.Item2 / 2.0 + 0.2)
                            return;
                    }

                    // Depths are sampled 1.5 feet before and after the edge, clipped to 0.1 inside
                    // the extremes. A NaN on either side rejects the edge. A NaN at the edge
                    // itself falls back to the smaller neighbouring depth.
                    double searchRadius = 1.5;
                    double minSearch = Math.Max(startCoord + 0.1, edgeAlong - searchRadius);
                    double maxSearch = Math.Min(endCoord - 0.1, edgeAlong + searchRadius);

                    double depthBefore = GetPresumedWallPositionAlongLine(footprint, facadeSide, minSearch);
                    double depthAfter = GetPresumedWallPositionAlongLine(footprint, facadeSide, maxSearch);
                    if (double.IsNaN(depthBefore) || double.IsNaN(depthAfter))
                        return;

                    double depthAtEdge = GetPresumedWallPositionAlongLine(footprint, facadeSide, edgeAlong);
                    if (double.IsNaN(depthAtEdge))
                        depthAtEdge = Math.Min(depthBefore, depthAfter);

                    // The edge must sit on the facade. Across a step of 0.8 or more it must lie
                    // between the lowest and highest of the three depths, widened by 0.5;
                    // otherwise within 0.45 of the depth at the edge. Example: depths 30 and 25
                    // accept edges between 24.5 and 30.5.
                    bool isOnFacade;
                    if (Math.Abs(depthAfter - depthBefore) >= 0.8)
                    {
                        double lower = Math.Min(depthAtEdge, Math.Min(depthBefore, depthAfter));
                        double upper = Math.Max(depthAtEdge, Math.Max(depthBefore, depthAfter));
                        isOnFacade = edgePerp >= lower - 0.5 && edgePerp <= upper + 0.5;
                    }
                    else
                    {
                        isOnFacade = Math.Abs(edgePerp - depthAtEdge) <= 0.45;
                    }
                    if (!isOnFacade) return;

                    // Both sample windows must be at least 0.2 feet wide, so the two slopes are
                    // not taken over tiny distances.
                    double distBefore = edgeAlong - minSearch;
                    double distAfter = maxSearch - edgeAlong;
                    if (distBefore < 0.2 || distAfter < 0.2) return;

                    // The edge is a break when the slope changes by 0.2 or more per foot, or the
                    // depth steps by 0.35 or more. Example: 30 before, 30 at the edge, 25 after,
                    // windows of 1.5: slopes 0 and -3.33, change 3.33, step 5, so it is kept. A
                    // straight run sloping 0.1 per foot gives change 0 and step 0.3, so it is
                    // rejected.
                    double slopeBefore = (depthAtEdge - depthBefore) / distBefore;
                    double slopeChange = Math.Abs((depthAfter - depthAtEdge) / distAfter - slopeBefore);
                    double depthStep = Math.Abs(depthAfter - depthBefore);
                    if (slopeChange >= 0.2 || depthStep >= 0.35)
                    {
                        edgeBreaks.Add(Tuple.Create(edgeAlong, edgePerp, e.Reference, w));
                    }
                };

                // A face must be planar, have a reference, be vertical (|normal.Z| ≤ 0.1) and face
                // along the measuring direction (|normal · dir| ≥ 0.95). Its position is the point
                // at the middle of its UV bounding box, or Origin if that evaluation throws.
                Action<Face> processFace = face =>
                {
                    var planarFace = face as PlanarFace;
                    if (planarFace == null || face.Reference == null) return;

                    if (Math.Abs(planarFace.FaceNormal.Z) > 0.1)
                        return; // Only vertical side-facing faces

                    double nDot = planarFace.FaceNormal.DotProduct(dir);
                    if (Math.Abs(nDot) < 0.95)
                        return; // Only faces perpendicular to our measuring line

                    BoundingBoxUV bbox = null;
                    XYZ origin;
                    try
                    {
                        bbox = face.GetBoundingBox();
                        UV uvMid = (bbox.Min + bbox.Max) / 2.0;
                        origin = face.Evaluate(uvMid);
                    }
                    catch
                    {
                        origin = planarFace.Origin;
                    }

                    double faceAlong = isHorizontal ? origin.X : origin.Y;
                    // Faces use the same along-axis margin, segment-endpoint proximity and opening
                    // exclusion as edges.
                    if (faceAlong <= startCoord + 1.25 || faceAlong >= endCoord - 1.25)
                        return;

                    // Must lie near a footprint segment end
                    if (footprint.Segments == null || !footprint.Segments.Any(s =>
                        Math.Abs((isHorizontal ? s.StartPoint.X : s.StartPoint.Y) - faceAlong) < 1.1 ||
                        Math.Abs((isHorizontal ? s.EndPoint.X : s.EndPoint.Y) - faceAlong) < 1.1))
                        return;

                    // Exclude faces at an opening
                    foreach (var split in openingSplits)
                    {
                        double distXY = Math.Sqrt(Math.Pow(origin.X - split.Item1.X, 2) + Math.Pow(origin.Y - split.Item1.Y, 2));
                        if (distXY <= split.Item2 / 2.0 + 0.2)
                            return;
                    }

                    double searchRadiusFace = 1.5;
                    double minSearchFace = Math.Max(startCoord + 0.1, faceAlong - searchRadiusFace);
                    double maxSearchFace = Math.Min(endCoord - 0.1, faceAlong + searchRadiusFace);

                    double pMinFace = GetPresumedWallPositionAlongLine(footprint, facadeSide, minSearchFace);
                    double pMaxFace = GetPresumedWallPositionAlongLine(footprint, facadeSide, maxSearchFace);

                    // The depths 1.5 feet on either side must differ by at least 0.35. Unlike
                    // edges, a change of slope alone does not qualify a face.
                    if (double.IsNaN(pMinFace) || double.IsNaN(pMaxFace))
                        return;

                    // The facade must show a step across the face
                    if (Math.Abs(pMaxFace - pMinFace) < 0.35)
                        return;

                    // The face's extent across the axis comes from its four UV corners, or from
                    // its centre point alone if that fails. It must overlap the depth range
                    // widened by 0.8 on each side, which drops faces well behind or in front of
                    // the facade.
                    double fMinBoundFace;
                    double fMaxBoundFace;
                    if (bbox != null)
                    {
                        try
                        {
                            XYZ c1 = face.Evaluate(new UV(bbox.Min.U, bbox.Min.V));
                            XYZ c2 = face.Evaluate(new UV(bbox.Max.U, bbox.Min.V));
                            XYZ c3 = face.Evaluate(new UV(bbox.Min.U, bbox.Max.V));
                            XYZ c4 = face.Evaluate(new UV(bbox.Max.U, bbox.Max.V));
                            fMinBoundFace = isHorizontal
                                ? Math.Min(Math.Min(c1.Y, c2.Y), Math.Min(c3.Y, c4.Y))
                                : Math.Min(Math.Min(c1.X, c2.X), Math.Min(c3.X, c4.X));
                            fMaxBoundFace = isHorizontal
                                ? Math.Max(Math.Max(c1.Y, c2.Y), Math.Max(c3.Y, c4.Y))
                                : Math.Max(Math.Max(c1.X, c2.X), Math.Max(c3.X, c4.X));
                        }
                        catch
                        {
                            double single = isHorizontal ? origin.Y : origin.X;
                            fMinBoundFace = single;
                            fMaxBoundFace = single;
                        }
                    }
                    else
                    {
                        double single = isHorizontal ? origin.Y : origin.X;
                        fMinBoundFace = single;
                        fMaxBoundFace = single;
                    }

                    double wallMinFace = Math.Min(pMinFace, pMaxFace) - 0.8;
                    double wallMaxFace = Math.Max(pMinFace, pMaxFace) + 0.8;

                    // If the face's ENTIRE bounding box is outside the wall's range, it's not relevant
                    if (fMinBoundFace > wallMaxFace || fMaxBoundFace < wallMinFace)
                        return;

                    // The face must point to the exterior of the step. Example on North: depth 30
                    // before and 25 after gives sign +1. The step face of the projecting part
                    // faces +X, so nDot is 1 and the product of 1 is kept; its -X counterpart
                    // gives -1 and is dropped.
                    double exteriorDir = GetExteriorDirectionSign(facadeSide, pMinFace, pMaxFace);
                    if (nDot * exteriorDir < 0.8)
                        return; // Must match the external face of the wall

                    // The tuple stores the along coordinate, the cross coordinate of the centre,
                    // the reference and nDot; only the first and third are read later.
                    faceBreaks.Add(Tuple.Create(faceAlong, isHorizontal ? origin.Y : origin.X, face.Reference, nDot));
                };

                // Solids over 0.001 in volume are scanned directly. Any other object is checked
                // for a GeometryInstance whose instance solids are scanned in turn. Near-empty
                // solids and other geometry are ignored.
                foreach (GeometryObject obj in geom)
                {
                    var solid = obj as Solid;
                    if (solid != null && solid.Volume > 0.001)
                    {
                        if (solid.Edges != null)
                        {
                            foreach (Edge e in solid.Edges) processEdge(e);
                        }
                        if (solid.Faces != null)
                        {
                            foreach (Face f in solid.Faces) processFace(f);
                        }
                    }
                    else
                    {
                        var instance = obj as GeometryInstance;
                        if (instance == null) continue;

                        GeometryElement instGeom = null;
                        try { instGeom = instance.GetInstanceGeometry(); } catch { }
                        if (instGeom == null) continue;

                        foreach (GeometryObject instObj in instGeom)
                        {
                            var instSolid = instObj as Solid;
                            if (instSolid == null || instSolid.Volume <= 0.001) continue;
                            if (instSolid.Edges != null)
                            {
                                foreach (Edge e in instSolid.Edges) processEdge(e);
                            }
                            if (instSolid.Faces != null)
                            {
                                foreach (Face f in instSolid.Faces) processFace(f);
                            }
                        }
                    }
                }
            }

            var candidates = new List<DimensionAnchor>();

            // Cluster edge breaks
            var edgeClusters = new List<List<Tuple<double, double, Reference, Wall>>>();
            // Hits are grouped in sorted order, and a new cluster starts when the gap to the
            // previous hit exceeds 1.5 feet, so chains of close hits form one cluster. Example:
            // 10.0, 10.3, 11.5 and 14.0 give {10.0, 10.3, 11.5} and {14.0}.
            foreach (var b in edgeBreaks.OrderBy(t => t.Item1))
            {
                if (edgeClusters.Count == 0 || Math.Abs(b.Item1 - edgeClusters.Last().Last().Item1) > 1.5)
                {
                    edgeClusters.Add(new List<Tuple<double, double, Reference, Wall>> { b });
                }
                else
                {
                    edgeClusters.Last().Add(b);
                }
            }

            foreach (var cluster in edgeClusters)
            {
                // The depth around the cluster mean decides which end to take: a positive exterior
                // sign picks the largest coordinate, otherwise the smallest. Example on North with
                // depth 30 before and 25 after: sign +1, so 11.5 is picked from the cluster above.
                double meanAlong = cluster.Average(t => t.Item1);
                double depthBefore = GetPresumedWallPositionAlongLine(footprint, facadeSide, Math.Max(startCoord + 0.1, meanAlong - 1.5));
                double depthAfter = GetPresumedWallPositionAlongLine(footprint, facadeSide, Math.Min(endCoord - 0.1, meanAlong + 1.5));
                bool takeLast = GetExteriorDirectionSign(facadeSide, depthBefore, depthAfter) > 0;

                var chosen = takeLast
                    ? cluster.OrderByDescending(t => t.Item1).First()
                    : cluster.OrderBy(t => t.Item1).First();
                candidates.Add(new DimensionAnchor
                {
                    Coord = chosen.Item1,
                    Reference = chosen.Item3,
                    Description = Resources2.Messages.khx()
                });
            }

            // Cluster face breaks
            var faceClusters = new List<List<Tuple<double, double, Reference, double>>>();
            foreach (var f in faceBreaks.OrderBy(t => t.Item1))
            {
                if (faceClusters.Count == 0 || Math.Abs(f.Item1 - faceClusters.Last().Last().Item1) > 1.5)
                {
                    faceClusters.Add(new List<Tuple<double, double, Reference, double>> { f });
                }
                else
                {
                    faceClusters.Last().Add(f);
                }
            }

            foreach (var cluster in faceClusters)
            {
                // Face clusters are centred on the midpoint of their first and last hit rather
                // than on the mean; the end is chosen the same way as for edge clusters.
                double centerAlong = (cluster.First().Item1 + cluster.Last().Item1) / 2.0;
                double minSearch = Math.Max(startCoord + 0.1, centerAlong - 1.5);
                double maxSearch = Math.Min(endCoord - 0.1, centerAlong + 1.5);
                double depthBefore = GetPresumedWallPositionAlongLine(footprint, facadeSide, minSearch);
                double depthAfter = GetPresumedWallPositionAlongLine(footprint, facadeSide, maxSearch);
                bool takeLast = GetExteriorDirectionSign(facadeSide, depthBefore, depthAfter) > 0;

                var chosen = takeLast
                    ? cluster.OrderByDescending(t => t.Item1).First()
                    : cluster.OrderBy(t => t.Item1).First();
                candidates.Add(new DimensionAnchor
                {
                    Coord = chosen.Item1,
                    Reference = chosen.Item3,
                    Description = Resources2.Messages.khy()
                });
            }

            // Merge edge and face candidates that lie close together
            var candidateClusters = new List<List<DimensionAnchor>>();
            // Edge and face candidates within 1.5 feet of each other are merged with the same gap
            // rule, so each step yields one anchor.
            foreach (var c in candidates.OrderBy(a => a.Coord))
            {
                if (candidateClusters.Count == 0 || Math.Abs(c.Coord - candidateClusters.Last().Last().Coord) > 1.5)
                {
                    candidateClusters.Add(new List<DimensionAnchor> { c });
                }
                else
                {
                    candidateClusters.Last().Add(c);
                }
            }

            foreach (var cluster in candidateClusters)
            {
                double meanAlong = cluster.Average(a => a.Coord);
                double minSearch = Math.Max(startCoord + 0.1, meanAlong - 1.5);
                double maxSearch = Math.Min(endCoord - 0.1, meanAlong + 1.5);
                double depthBefore = GetPresumedWallPositionAlongLine(footprint, facadeSide, minSearch);
                double depthAfter = GetPresumedWallPositionAlongLine(footprint, facadeSide, maxSearch);
                bool takeMax = GetExteriorDirectionSign(facadeSide, depthBefore, depthAfter) > 0;

                // In a merged cluster, the anchor whose Description contains the
                // Resources2.Messages.kti() string is preferred. Otherwise the first anchor, in
                // sorted order, within 0.15 of the exterior-side extreme (largest or smallest
                // coordinate) is taken.
                var primary = cluster.FirstOrDefault(a => a.Description.Contains(Resources2.Messages.kti()));
                DimensionAnchor chosen = null;
                if (primary != null)
                {
                    chosen = primary;
                }
                else
                {
                    double target = takeMax ? cluster.Max(a => a.Coord) : cluster.Min(a => a.Coord);
                    var nearTarget = cluster.Where(a => Math.Abs(a.Coord - target) < 0.15).ToList();
                    chosen = nearTarget.Count > 0 ? nearTarget.First() : cluster.First();
                }

                if (chosen != null)
                {
                    result.Add(chosen);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns +1 when the facade recedes as the coordinate grows: depth falls on North and
        /// East, or rises on South and West. Otherwise, including equal or NaN depths, it returns
        /// -1. Callers use +1 to pick the higher coordinate in a cluster and to accept faces whose
        /// normal points along +dir.
        /// </summary>
        private static double GetExteriorDirectionSign(FacadeSide facadeSide, double depthBefore, double depthAfter)
        {
            bool isPositive;
            switch (facadeSide)
            {
                case FacadeSide.North:
                    isPositive = depthBefore > depthAfter;
                    break;
                case FacadeSide.South:
                    isPositive = depthBefore < depthAfter;
                    break;
                case FacadeSide.East:
                    isPositive = depthBefore > depthAfter;
                    break;
                case FacadeSide.West:
                default:
                    isPositive = depthBefore < depthAfter;
                    break;
            }
            return isPositive ? 1.0 : -1.0;
        }

        /// <summary>
        /// Returns the facade's perpendicular position at the given coordinate along the side,
        /// or NaN if the footprint has no segments.
        /// </summary>
        private static double GetPresumedWallPositionAlongLine(BuildingFootprint footprint, FacadeSide facadeSide, double alongCoord)
        {
            // All segments of the footprint are considered, each with its along range widened by 1
            // foot. Depth is interpolated with t clamped to 0..1, and the outermost value is kept:
            // maximum for North/East, minimum for South/West. Example on North: segments
            // (0,20)-(10,20) and (10,25)-(20,25) at 10.5 give 20 (t clamped to 1) and 25, so the
            // result is 25. A segment with almost no extent along the axis contributes its mean
            // depth.
            double position = double.NaN;
            bool isHorizontalSide = facadeSide == FacadeSide.North || facadeSide == FacadeSide.South;

            foreach (var seg in footprint.Segments)
            {
                if (seg == null) continue;

                if (isHorizontalSide)
                {
                    double segMin = Math.Min(seg.StartPoint.X, seg.EndPoint.X) - 1.0;
                    double segMax = Math.Max(seg.StartPoint.X, seg.EndPoint.X) + 1.0;
                    if (alongCoord < segMin || alongCoord > segMax) continue;

                    double value;
                    if (Math.Abs(seg.EndPoint.X - seg.StartPoint.X) > 0.05)
                    {
                        double t = (alongCoord - seg.StartPoint.X) / (seg.EndPoint.X - seg.StartPoint.X);
                        t = Math.Max(0.0, Math.Min(1.0, t));
                        value = seg.StartPoint.Y + t * (seg.EndPoint.Y - seg.StartPoint.Y);
                    }
                    else
                    {
                        value = (seg.StartPoint.Y + seg.EndPoint.Y) / 2.0;
                    }

                    if (double.IsNaN(position)) position = value;
                    else if (facadeSide == FacadeSide.North && value > position) position = value;
                    else if (facadeSide == FacadeSide.South && value < position) position = value;
                }
                else
                {
                    double segMin = Math.Min(seg.StartPoint.Y, seg.EndPoint.Y) - 1.0;
                    double segMax = Math.Max(seg.StartPoint.Y, seg.EndPoint.Y) + 1.0;
                    if (alongCoord < segMin || alongCoord > segMax) continue;

                    double value;
                    if (Math.Abs(seg.EndPoint.Y - seg.StartPoint.Y) > 0.05)
                    {
                        double t = (alongCoord - seg.StartPoint.Y) / (seg.EndPoint.Y - seg.StartPoint.Y);
                        t = Math.Max(0.0, Math.Min(1.0, t));
                        value = seg.StartPoint.X + t * (seg.EndPoint.X - seg.StartPoint.X);
                    }
                    else
                    {
                        value = (seg.StartPoint.X + seg.EndPoint.X) / 2.0;
                    }

                    if (double.IsNaN(position)) position = value;
                    else if (facadeSide == FacadeSide.East && value > position) position = value;
                    else if (facadeSide == FacadeSide.West && value < position) position = value;
                }
            }

            // Fallback: use the nearest segment
            if (double.IsNaN(position) && footprint.Segments != null && footprint.Segments.Count > 0)
            {
                // If no widened range contains the coordinate, the segment with the smallest
                // along-axis gap supplies its mean depth, with earlier segments winning ties. NaN
                // remains only when there is no non-null segment.
                double bestDistance = double.MaxValue;
                foreach (var seg in footprint.Segments)
                {
                    if (seg == null) continue;

                    if (isHorizontalSide)
                    {
                        double segMin = Math.Min(seg.StartPoint.X, seg.EndPoint.X);
                        double segMax = Math.Max(seg.StartPoint.X, seg.EndPoint.X);
                        double distance = alongCoord < segMin ? segMin - alongCoord : alongCoord > segMax ? alongCoord - segMax : 0.0;
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            position = (seg.StartPoint.Y + seg.EndPoint.Y) / 2.0;
                        }
                    }
                    else
                    {
                        double segMin = Math.Min(seg.StartPoint.Y, seg.EndPoint.Y);
                        double segMax = Math.Max(seg.StartPoint.Y, seg.EndPoint.Y);
                        double distance = alongCoord < segMin ? segMin - alongCoord : alongCoord > segMax ? alongCoord - segMax : 0.0;
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            position = (seg.StartPoint.X + seg.EndPoint.X) / 2.0;
                        }
                    }
                }
            }

            return position;
        }

        /// <summary>
        /// Null anchors and null references are dropped, and the rest is sorted by Coord; the sort
        /// is stable, so equal coordinates keep their input order. An anchor is kept only if its
        /// reference key is new and it lies at least 0.05 feet past the last kept anchor. Example:
        /// a start at 0.00 and a grid at 0.03 keep only the start. A dropped anchor does not record
        /// its key, and null or empty input gives an empty list.
        /// </summary>
        private static List<DimensionAnchor> SortAndDeduplicateDimensionReferences(List<DimensionAnchor> anchors, Document document)
        {
            if (anchors == null || anchors.Count == 0)
                return new List<DimensionAnchor>();

            var sorted = anchors.Where(a => a != null && a.Reference != null).OrderBy(a => a.Coord).ToList();
            var result = new List<DimensionAnchor>();
            var seenReferences = new HashSet<string>();

            foreach (var anchor in sorted)
            {
                string key = null;
                // The key is the reference's stable representation. If that throws or document is
                // null, the anchor is compared by coordinate only.
                try
                {
                    if (document != null)
                        key = anchor.Reference.ConvertToStableRepresentation(document);
                }
                catch { }

                if (!string.IsNullOrEmpty(key) && seenReferences.Contains(key))
                    continue;

                if (result.Count > 0 && Math.Abs(anchor.Coord - result.Last().Coord) < 0.05)
                    continue;

                if (!string.IsNullOrEmpty(key))
                    seenReferences.Add(key);
                result.Add(anchor);
            }

            return result;
        }

        /// <summary>
        /// References are appended in list order. Callers pass sorted, deduplicated lists, so the
        /// array follows the axis.
        /// </summary>
        private static ReferenceArray ConvertReferencesToReferenceArray(List<DimensionAnchor> anchors)
        {
            var refArray = new ReferenceArray();
            foreach (var anchor in anchors)
            {
                refArray.Append(anchor.Reference);
            }
            return refArray;
        }

        /// <summary>
        /// The line lies parallel to the measuring axis at the baseline plus offsetSign times
        /// offsetDistance, extended 3 feet past each extreme. Example: North, outer face Y = 30,
        /// offset 3.5, span 0 to 40, Z 0 give (-3, 33.5, 0) to (43, 33.5, 0). Any exception, or a
        /// length under 0.1, returns null.
        /// </summary>
        private static Line TryCreateSideDimensionLine(double startCoord, double endCoord, double outerFaceCoordinate, double offsetDistance, double offsetSign, bool isHorizontal, double targetZ)
        {
            try
            {
                double extension = 3.0;
                double linePosition = outerFaceCoordinate + offsetSign * offsetDistance;
                XYZ linePtStart;
                XYZ linePtEnd;
                if (isHorizontal)
                {
                    linePtStart = new XYZ(startCoord - extension, linePosition, targetZ);
                    linePtEnd = new XYZ(endCoord + extension, linePosition, targetZ);
                }
                else
                {
                    linePtStart = new XYZ(linePosition, startCoord - extension, targetZ);
                    linePtEnd = new XYZ(linePosition, endCoord + extension, targetZ);
                }

                if (linePtStart.DistanceTo(linePtEnd) < 0.1) return null;
                return Line.CreateBound(linePtStart, linePtEnd);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A request with no line or fewer than two references is discarded. When
        /// AvoidDuplicateDimensions is on, a true result from
        /// DimensionOverlapChecker.HasOverlappingDimension discards it; with the setting off, every
        /// valid request is added.
        /// </summary>
        private static void AddPlacementIfValid(List<DimensionRequest> allPlacements, DimensionRequest placement, Document document, View view, ExteriorDimensionSettings settings)
        {
            if (placement == null || placement.DimensionLine == null || placement.References == null || placement.References.Size < 2)
                return;

            if (!settings.AvoidDuplicateDimensions || !DimensionOverlapChecker.HasOverlappingDimension(document, view, placement.References, placement.DimensionLine))
            {
                allPlacements.Add(placement);
            }
        }

        /// <summary>
        /// True when the unit chord between the curve ends has |X| &gt; 0.8, which is within about
        /// 37 degrees of the X axis; an arc grid is judged by its chord. Any exception gives false.
        /// </summary>
        public static bool IsXAlignedGrid(Grid grid)
        {
            try
            {
                Curve curve = grid.Curve;
                if (curve == null || !curve.IsBound) return false;
                return Math.Abs((curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize().X) > 0.8;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This mirrors IsXAlignedGrid on Y. No grid can pass both tests, and a grid at 45 degrees
        /// passes neither.
        /// </summary>
        public static bool IsYAlignedGrid(Grid grid)
        {
            try
            {
                Curve curve = grid.Curve;
                if (curve == null || !curve.IsBound) return false;
                return Math.Abs((curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize().Y) > 0.8;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Complex Segment Dimension Creation (for buildings with more than 4 sides / angle edges)

        /// <summary>
        /// Builds the opening chain and the overall line for one slanted segment, measured along
        /// its own direction. Coordinates are dot products with dir, and lines are offset along
        /// perp, which is turned away from the building centre. Unlike the side routine, there are
        /// no grid or wall-step chains and no fallback references.
        /// </summary>
        private static void CreateSegmentDimensions(
            Document document,
            View view,
            BuildingFootprint footprint,
            FacadeSegmentInfo segment,
            ExteriorDimensionSettings settings,
            double offsetDistance,
            double baseSpacing,
            List<DimensionRequest> allPlacements,
            List<string> warnings)
        {
            if (segment == null || segment.Length < 1.0)
                return;

            XYZ segStart = segment.StartPoint;
            XYZ segEnd = segment.EndPoint;
            XYZ segVec = segEnd - segStart;
            if (segVec.GetLength() < 1.0) return;

            XYZ dir = segVec.Normalize();
            // perp is the plan normal of the segment. It is flipped when it points toward the
            // centre, so a positive offset always moves outward.
            XYZ perp = new XYZ(-dir.Y, dir.X, 0).Normalize();
            XYZ segMid = (segStart + segEnd) / 2.0;
            XYZ toBuilding = (footprint.Center - segMid).Normalize();
            if (perp.DotProduct(toBuilding) > 0) perp = perp.Negate();

            double startDot = segStart.DotProduct(dir);
            double endDot = segEnd.DotProduct(dir);
            if (startDot > endDot)
            {
                var temp = segStart; segStart = segEnd; segEnd = temp;
                startDot = segStart.DotProduct(dir);
                endDot = segEnd.DotProduct(dir);
            }

            // Only the first associated wall serves as the host for insert collection and for
            // fallback references.
            Wall assocWall = segment.AssociatedWalls != null ? segment.AssociatedWalls.FirstOrDefault() : null;
            var openings = segment.Openings != null && segment.Openings.Count > 0
                ? segment.Openings
                : new List<FacadeOpeningInfo>();

            // Collect inserts of the host wall and its joined walls when the segment has no openings
            if (settings.OpeningDimensionsEnabled && openings.Count == 0 && assocWall != null)
            {
                // When the segment reports no openings, inserts of its wall and of walls
                // geometry-joined to it are gathered instead. FindInserts is asked for rectangular
                // openings, embedded walls and shared embedded inserts, but not shadows. Only
                // FamilyInstance inserts are kept, once each by Id. Width comes from the family
                // width parameter or from a parameter named by Resources2.Messages.hbp(),
                // defaulting to 3 feet. Any exception stops the collection silently.
                try
                {
                    var hostWalls = new List<Wall> { assocWall };
                    try
                    {
                        ICollection<ElementId> joinedIds = JoinGeometryUtils.GetJoinedElements(document, assocWall);
                        if (joinedIds != null)
                        {
                            foreach (ElementId joinedId in joinedIds)
                            {
                                var joinedWall = document.GetElement(joinedId) as Wall;
                                if (joinedWall != null && !hostWalls.Any(x => x.Id == joinedWall.Id))
                                {
                                    hostWalls.Add(joinedWall);
                                }
                            }
                        }
                    }
                    catch { }

                    foreach (Wall hostWall in hostWalls)
                    {
                        IList<ElementId> insertIds = hostWall.FindInserts(true, false, true, true);
                        if (insertIds == null) continue;

                        foreach (ElementId insertId in insertIds)
                        {
                            var insert = document.GetElement(insertId) as FamilyInstance;
                            if (insert == null || openings.Any(o => o.OpeningId == insert.Id)) continue;

                            double width = 0.0;
                            try
                            {
                                Parameter wp = insert.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM) ??
                                              insert.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM) ??
                                              insert.LookupParameter(Resources2.Messages.hbp());
                                if (wp != null && wp.HasValue)
                                {
                                    width = wp.AsDouble();
                                }
                            }
                            catch { }
                            if (width <= 0) width = 3.0;

                            openings.Add(new FacadeOpeningInfo
                            {
                                OpeningElement = insert,
                                OpeningId = insert.Id,
                                Width = width
                            });
                        }
                    }
                }
                catch { }
            }

            // GetExteriorOpeningFaces returns a reference and an along-dir coordinate for each
            // end. When found, that coordinate replaces the endpoint projection, so the chain ends
            // at the returned faces.
            Tuple<Reference, double> startOuterRef = WallReferenceFinder.GetExteriorOpeningFaces(document, footprint.AllWalls, segStart, dir, perp, false, openings);
            Tuple<Reference, double> endOuterRef = WallReferenceFinder.GetExteriorOpeningFaces(document, footprint.AllWalls, segEnd, dir, perp, true, openings);

            Reference leftRef = startOuterRef?.Item1;
            Reference rightRef = endOuterRef?.Item1;
            if (startOuterRef != null) startDot = startOuterRef.Item2;
            if (endOuterRef != null) endDot = endOuterRef.Item2;

            // A missing end falls back to an edge of the associated wall within 2.5 feet of the
            // segment end, then to FindWallReference. In that case the end coordinate stays the
            // raw endpoint projection.
            if (leftRef == null || rightRef == null)
            {
                if (leftRef == null)
                    leftRef = WallReferenceFinder.GetEdgeReference(assocWall, segStart, null, 2.5) ?? WallReferenceFinder.FindWallReference(assocWall, segStart, dir, document);
                if (rightRef == null)
                    rightRef = WallReferenceFinder.GetEdgeReference(assocWall, segEnd, null, 2.5) ?? WallReferenceFinder.FindWallReference(assocWall, segEnd, dir, document);
            }

            // If either end still has no reference, one warning is added and this segment gets no
            // lines at all, not even the overall one.
            if (leftRef == null || rightRef == null)
            {
                warnings.Add(Resources2.Messages.khz());
                return;
            }

            // The ground points are the positions on the segment's own line at startDot and
            // endDot. Example: segStart (0,0), dir (0.6,0.8) and startDot -0.5 give (-0.3,-0.4).
            XYZ groundPtStart = segStart + (dir * (startDot - segStart.DotProduct(dir)));
            XYZ groundPtEnd = segStart + (dir * (endDot - segStart.DotProduct(dir)));

            int placedDimensionCount = 0;
            // The counter and elevation work as in the side routine but count only this segment's
            // lines.
            double targetZ = footprint.Center != null ? footprint.Center.Z : 0.0;

            if (settings.OpeningDimensionsEnabled && openings.Count > 0)
            {
                var finalReferences = new List<DimensionAnchor>
                {
                    new DimensionAnchor { Coord = startDot, Reference = leftRef, Description = Resources2.Messages.khn() },
                    new DimensionAnchor { Coord = endDot, Reference = rightRef, Description = Resources2.Messages.kho() }
                };

                bool hasFullWidthGridLine = false;
                foreach (var opening in openings)
                {
                    // The host falls back to the segment's first wall, and the context walls are
                    // the segment's associated walls.
                    Wall openingWall = GetOpeningWall(opening) ?? assocWall;
                    Tuple<Reference, Reference> openingRefs = GetOpeningReferences(opening, openingWall, dir, segment.AssociatedWalls);

                    if (openingRefs != null && openingRefs.Item1 != null && openingRefs.Item2 != null)
                    {
                        LocationPoint location = opening.OpeningElement.Location as LocationPoint;
                        // The position is the projection onto dir of the location point, then
                        // CenterPoint, then the segment midpoint. Width is the stored value, then
                        // the family width parameter or the hbp() parameter, then 3 feet.
                        XYZ openingCenter = location != null ? location.Point : opening.CenterPoint ?? segMid;
                        double openingDot = openingCenter.DotProduct(dir);

                        double width = opening.Width;
                        if (width <= 0)
                        {
                            try
                            {
                                Parameter wp = opening.OpeningElement.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM) ??
                                              opening.OpeningElement.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM) ??
                                              opening.OpeningElement.LookupParameter(Resources2.Messages.hbp());
                                if (wp != null && wp.HasValue)
                                {
                                    width = wp.AsDouble();
                                }
                            }
                            catch { }
                        }
                        if (width <= 0) width = 3.0;

                        double halfWidth = width / 2.0;
                        var leftOpRef = openingRefs.Item1;
                        var rightOpRef = openingRefs.Item2;

                        try
                        {
                            var famInstSeg = opening.OpeningElement as FamilyInstance;
                            if (famInstSeg != null)
                            {
                                XYZ famHand = famInstSeg.HandOrientation;
                                if (famHand.DotProduct(dir) < 0)
                                {
                                    leftOpRef = openingRefs.Item2;
                                    rightOpRef = openingRefs.Item1;
                                }
                            }
                        }
                        catch { }

                        double openingLeft = openingDot - halfWidth;
                        double openingRight = openingDot + halfWidth;

                        // An opening that is itself a Wall takes its edges from the ends of its
                        // location curve projected onto dir.
                        var wallEl = opening.OpeningElement as Wall;
                        if (wallEl != null)
                        {
                            var locCurve = wallEl.Location as LocationCurve;
                            if (locCurve != null && locCurve.Curve != null && locCurve.Curve.IsBound)
                            {
                                XYZ cStart = locCurve.Curve.GetEndPoint(0);
                                XYZ cEnd = locCurve.Curve.GetEndPoint(1);

                                double cStartDot = cStart.DotProduct(dir);
                                double cEndDot = cEnd.DotProduct(dir);
                                openingLeft = Math.Min(cStartDot, cEndDot);
                                openingRight = Math.Max(cStartDot, cEndDot);
                            }
                        }

                        double minSpacingOp = 0.05;

                        // Each edge is added on its own when it lies more than 0.05 feet inside
                        // both ends, whatever its category. The category only affects the
                        // full-width flag.
                        if (openingLeft > startDot + minSpacingOp && openingLeft < endDot - minSpacingOp)
                        {
                            finalReferences.Add(new DimensionAnchor { Coord = openingLeft, Reference = leftOpRef, Description = Resources2.Messages.khp() });
                        }
                        if (openingRight > startDot + minSpacingOp && openingRight < endDot - minSpacingOp)
                        {
                            finalReferences.Add(new DimensionAnchor { Coord = openingRight, Reference = rightOpRef, Description = Resources2.Messages.khq() });
                        }
                        if (opening.OpeningCategory == Resources2.Messages.kfl() && Math.Abs(openingLeft - startDot) <= 0.1 && Math.Abs(openingRight - endDot) <= 0.1)
                        {
                            hasFullWidthGridLine = true;
                        }
                    }
                }

                // Wall joints between the segment's walls
                if (settings.IncludeWallBreaksInOpeningsDimensions && segment.AssociatedWalls != null && segment.AssociatedWalls.Count > 1)
                {
                    // When the segment spans several walls, each wall's location-curve ends lying
                    // more than 0.5 feet inside the segment add an anchor. The reference is an
                    // edge found within 1.5 feet of that end; ends without one are skipped.
                    foreach (var segWall in segment.AssociatedWalls)
                    {
                        if (segWall == null) continue;
                        var locCurve = segWall.Location as LocationCurve;
                        if (locCurve == null || locCurve.Curve == null || !locCurve.Curve.IsBound) continue;

                        for (int i = 0; i < 2; i++)
                        {
                            XYZ endPoint = locCurve.Curve.GetEndPoint(i);
                            double endPointDot = endPoint.DotProduct(dir);
                            if (endPointDot > startDot + 0.5 && endPointDot < endDot - 0.5)
                            {
                                Reference breakRef = WallReferenceFinder.GetEdgeReference(segWall, endPoint, null, 1.5);
                                if (breakRef != null)
                                {
                                    finalReferences.Add(new DimensionAnchor { Coord = endPointDot, Reference = breakRef, Description = Resources2.Messages.kia() });
                                }
                            }
                        }
                    }
                }

                var sortedRefs = SortAndDeduplicateDimensionReferences(finalReferences, document);

                // As on the sides, three distinct anchors are needed unless the full-width flag
                // allows two, and the array must still reach three.
                if (sortedRefs.Count >= 3 || (hasFullWidthGridLine && sortedRefs.Count == 2))
                {
                    double lineOffsetDist = offsetDistance + (placedDimensionCount * baseSpacing);
                    // Lines for a segment start at offsetDistance from the ground points; each
                    // further line adds baseSpacing.
                    var dimensionLine = TryCreateSegmentDimensionLine(groundPtStart, groundPtEnd, dir, perp, lineOffsetDist, targetZ);

                    if (dimensionLine != null)
                    {
                        var refArray = ConvertReferencesToReferenceArray(sortedRefs);
                        if (refArray.Size >= 3)
                        {
                            var placementMid = new DimensionRequest
                            {
                                DimensionLine = dimensionLine,
                                References = refArray,
                                Description = Resources2.Messages.kib()
                            };

                            AddPlacementIfValid(allPlacements, placementMid, document, view, settings);

                            placedDimensionCount++;
                        }
                    }
                }
            }

            // The overall line uses the two end references. It is omitted when they share a stable
            // representation or lie within 0.05 feet of each other.
            if (settings.OverallDimensionsEnabled)
            {
                var overallSorted = SortAndDeduplicateDimensionReferences(new List<DimensionAnchor>
                {
                    new DimensionAnchor { Coord = startDot, Reference = leftRef, Description = Resources2.Messages.khn() },
                    new DimensionAnchor { Coord = endDot, Reference = rightRef, Description = Resources2.Messages.kho() }
                }, document);

                if (overallSorted.Count == 2)
                {
                    double lineOffsetDist = offsetDistance + (placedDimensionCount * baseSpacing);
                    var dimensionLine = TryCreateSegmentDimensionLine(groundPtStart, groundPtEnd, dir, perp, lineOffsetDist, targetZ);

                    if (dimensionLine != null)
                    {
                        var refArray = ConvertReferencesToReferenceArray(overallSorted);
                        if (refArray.Size == 2)
                        {
                            var placementFinal = new DimensionRequest
                            {
                                DimensionLine = dimensionLine,
                                References = refArray,
                                Description = Resources2.Messages.kic()
                            };

                            AddPlacementIfValid(allPlacements, placementFinal, document, view, settings);
                            placedDimensionCount++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// HostWall wins. Otherwise the host of a FamilyInstance is used if it is a Wall. Other
        /// elements and unhosted instances give null.
        /// </summary>
        private static Wall GetOpeningWall(FacadeOpeningInfo opening)
        {
            if (opening == null) return null;
            if (opening.HostWall != null) return opening.HostWall;
            var famInst = opening.OpeningElement as FamilyInstance;
            return famInst?.Host as Wall;
        }

        /// <summary>
        /// The face-pair lookup is chosen by element type: family instances, curtain walls, and
        /// Opening elements; a wall that is not a curtain wall gives null. Callers treat null, or a
        /// pair with a null member, as a reason to skip the opening.
        /// </summary>
        private static Tuple<Reference, Reference> GetOpeningReferences(
            FacadeOpeningInfo opening,
            Wall host,
            XYZ preferredBearing,
            IEnumerable<Wall> contextWalls = null)
        {
            if (opening?.OpeningElement == null) return null;
            if (opening.OpeningElement is FamilyInstance fi)
            {
                return WallReferenceFinder.GetFamilyInstanceFacePair(fi, host, preferredBearing, contextWalls);
            }

            if (opening.OpeningElement is Wall ow)
            {
                if (ow.WallType != null && ow.WallType.Kind == WallKind.Curtain)
                {
                    return WallReferenceFinder.GetWallJoinFacePair(ow, host, preferredBearing, contextWalls);
                }
            }

            if (opening.OpeningElement is Opening op)
            {
                return WallReferenceFinder.GetOpeningFacePair(opening.OpeningElement.Document, op, host, preferredBearing, contextWalls);
            }

            return null;
        }

        /// <summary>
        /// Both ground points are shifted by perp times offsetDistance in plan, set to targetZ, and
        /// extended 2 feet along dir. Example: points (0,0) and (6,8), dir (0.6,0.8), perp
        /// (0.8,-0.6), offset 2 give (1.6,-1.2) and (7.6,6.8), then ends (0.4,-2.8) and (8.8,8.4).
        /// Exceptions or lengths under 0.1 give null.
        /// </summary>
        private static Line TryCreateSegmentDimensionLine(XYZ groundPtStart, XYZ groundPtEnd, XYZ dir, XYZ perp, double offsetDistance, double targetZ)
        {
            try
            {
                double extension = 2.0;
                XYZ moveVec = perp * offsetDistance;
                XYZ pt1 = new XYZ(groundPtStart.X + moveVec.X, groundPtStart.Y + moveVec.Y, targetZ);
                XYZ pt2 = new XYZ(groundPtEnd.X + moveVec.X, groundPtEnd.Y + moveVec.Y, targetZ);

                XYZ linePtStart = pt1 - (dir * extension);
                XYZ linePtEnd = pt2 + (dir * extension);

                if (linePtStart.DistanceTo(linePtEnd) < 0.1) return null;
                return Line.CreateBound(linePtStart, linePtEnd);
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }
}
