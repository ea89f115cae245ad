/*
 * Estimates how many exterior dimension chains would be created, without touching the model. For
 * each footprint it sorts segments onto the four compass sides using
 * ExteriorDimensioner.GetOutwardSide against the footprint centre. Each enabled category adds at
 * most one chain per side. Oblique segments add chains of their own on top of that. Totals are
 * summed across footprints, then written to the result together with formatted log lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Dimensions.Exterior.Models;

namespace DimensionTools
{
    public static class ExteriorAnalyzer
    {
        /// <summary>
        /// The settings are not null-checked. Only the four enabled flags are read here.
        /// </summary>
        public static ExteriorAnalysisResult AnalyzeExterior(List<BuildingFootprint> buildingFootprints,
                                                             ExteriorDimensionSettings settings)
        {
            var result = new ExteriorAnalysisResult();

            // A null or empty list adds one warning and returns with the counts left at their
            // defaults. None of the log lines are added.
            if (buildingFootprints == null || buildingFootprints.Count == 0)
            {
                result.AddWarning(Resources2.Messages.khe());
                return result;
            }

            result.BuildingFootprints = buildingFootprints.Count;

            int exteriorSegments = 0;
            int openings = 0;
            int relevantGrids = 0;

            int openingDimensionsPlanned = 0;
            int gridDimensionsPlanned = 0;
            int segmentDimensionsPlanned = 0;
            int overallDimensionsPlanned = 0;

            foreach (var footprint in buildingFootprints)
            {
                // Total segments and grids in footprint
                exteriorSegments += footprint.Segments.Count;
                // Grids are summed per footprint, so a grid listed by two footprints is counted
                // twice.
                relevantGrids += footprint.RelevantGrids.Count;

                // Dims count
                var faces = new[] { FacadeSide.North, FacadeSide.South,
                                    FacadeSide.East, FacadeSide.West };

                // All four sides are checked for every footprint, whether or not any segment faces
                // that side.
                foreach (var face in faces)
                {
                    var segmentsOnSide = footprint.Segments
                        .Where(s => ExteriorDimensioner.GetOutwardSide(s, footprint.Center) == face)
                        .ToList();

                    // The name refers to the grid filter below. North and South take grids for
                    // which IsXAlignedGrid is false, and East and West take those for which it is
                    // true.
                    bool isVerticalLine = (face == FacadeSide.North || face == FacadeSide.South);

                    // Count overall dim
                    if (settings.OverallDimensionsEnabled)
                    {
                        // One per side even when segmentsOnSide is empty. For example, two
                        // footprints with no oblique segments give 8.
                        overallDimensionsPlanned++;
                    }

                    // Count individual openings reference if enabled
                    if (settings.OpeningDimensionsEnabled && segmentsOnSide.Any(s => s.HasOpenings))
                    {
                        // One chain per side however many openings there are. A side with three
                        // segments of two openings each still adds 1.
                        openingDimensionsPlanned++;
                    }

                    // Segment offsets if > 1 segment
                    if (settings.SegmentDimensionsEnabled && segmentsOnSide.Count > 1)
                    {
                        // A side with a single segment gets no segment chain.
                        segmentDimensionsPlanned++;
                    }

                    // Count grids if enabled
                    if (settings.GridDimensionsEnabled && footprint.RelevantGrids.Count > 0)
                    {
                        // Grids are filtered by orientation only, not by position, so every
                        // matching grid of the footprint counts for the side.
                        var gridsOnSide = footprint.RelevantGrids
                            .Where(g => isVerticalLine ? !ExteriorDimensioner.IsXAlignedGrid(g) : ExteriorDimensioner.IsXAlignedGrid(g))
                            .ToList();
                        if (gridsOnSide.Count > 0)
                        {
                            gridDimensionsPlanned++;
                        }
                    }
                }

                // Count actual openings
                foreach (var seg in footprint.Segments)
                {
                    // This is the raw opening count across all segments, independent of the
                    // settings.
                    openings += seg.Openings.Count;
                }

                // Oblique segments
                var relevantSegments = footprint.Segments
                    .Where(s => Math.Abs(s.Direction.X) > 0.05 && Math.Abs(s.Direction.Y) > 0.05 && s.Length >= 1.0)
                    .ToList();

                // Oblique means both direction components exceed 0.05 in magnitude and Length is
                // at least 1.0. For example, (0.71, 0.71) qualifies but (0.02, 1.0) does not. Each
                // such segment adds its own overall chain and, if it has openings, an opening
                // chain, never a segment chain. These add to whatever the side loop counted.
                foreach (var seg in relevantSegments)
                {
                    if (settings.OverallDimensionsEnabled) { overallDimensionsPlanned++; }
                    if (settings.OpeningDimensionsEnabled && seg.HasOpenings) { openingDimensionsPlanned++; }
                }
            }

            result.ExteriorSegments = exteriorSegments;
            result.Openings = openings;
            result.RelevantGrids = relevantGrids;
            result.OpeningDimensionsPlanned = openingDimensionsPlanned;
            result.GridDimensionsPlanned = gridDimensionsPlanned;
            result.SegmentDimensionsPlanned = segmentDimensionsPlanned;
            result.OverallDimensionsPlanned = overallDimensionsPlanned;

            // The same Messages.fft() line appears twice, around the planned counts. The last line
            // formats WarningCount as it stands at this point.
            result.LogMessages.Add(string.Format(Resources2.Messages.khf(), result.BuildingFootprints));
            result.LogMessages.Add(string.Format(Resources2.Messages.khg(), result.ExteriorSegments));
            result.LogMessages.Add(string.Format(Resources2.Messages.khh(), result.Openings));
            result.LogMessages.Add(string.Format(Resources2.Messages.khi(), result.RelevantGrids));
            result.LogMessages.Add(Resources2.Messages.fft());
            result.LogMessages.Add(string.Format(Resources2.Messages.khj(), result.OpeningDimensionsPlanned));
            result.LogMessages.Add(string.Format(Resources2.Messages.khk(), result.GridDimensionsPlanned));
            result.LogMessages.Add(string.Format(Resources2.Messages.khl(), result.SegmentDimensionsPlanned));
            result.LogMessages.Add(string.Format(Resources2.Messages.kff(), result.OverallDimensionsPlanned));
            result.LogMessages.Add(Resources2.Messages.fft());
            result.LogMessages.Add(string.Format(Resources2.Messages.kfh(), result.WarningCount));

            return result;
        }
    }
}
