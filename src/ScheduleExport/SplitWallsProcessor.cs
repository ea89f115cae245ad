/*
 * Splits walls where beams run over them and lowers the parts under a beam to the beam's underside
 * minus a clearance. SplitWalls opens one transaction and passes each wall to ProcessWall.
 * ProcessWall asks the beam finder for overlapping beams, turns their start and end distances into
 * breakpoints along the wall, and builds one plan per span. ComputeTopOffsets fills each plan's
 * top value. A wall with a single span under a beam only gets a new top; otherwise one new wall is
 * created per span and the original is deleted. Doors, windows and rectangular openings are read
 * before that deletion and recreated on the nearest new segment afterwards.
 */
namespace ScheduleExport
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;
    using RalroLix.Modify.SplitWalls.Models;

    /// <summary>
    /// Keeps one document and one options set for its whole lifetime. All model changes happen
    /// inside the transaction opened by SplitWalls, so the private methods depend on being called
    /// from there.
    /// </summary>
    public class SplitWallsProcessor
    {
        private readonly Document _document;
        private readonly SplitWallsOptions _options;
        /// <summary>
        /// Created once per processor. Its candidate counts are copied into each result before any
        /// wall is processed.
        /// </summary>
        private readonly BeamIntersectionFinder _beamFinder;

        public SplitWallsProcessor(Document document, SplitWallsOptions options)
        {
            _document = document;
            _options = options;
            _beamFinder = new BeamIntersectionFinder(document, options);
        }

        /// <summary>
        /// Success is set to true even when some walls fail. Each failure adds a warning with the
        /// wall id and the exception message, and the remaining walls still run. A null or empty
        /// list returns early with a warning and opens no transaction.
        /// </summary>
        public SplitWallsResult SplitWalls(IList<Wall> walls)
        {
            var result = new SplitWallsResult
            {
                TotalWallsEvaluated = walls?.Count ?? 0,
                IntersectingBeamsFound = _beamFinder.TotalCandidateCount,
                LinkedBeamsFound = _beamFinder.LinkedCandidateCount
            };

            if (walls == null || walls.Count == 0)
            {
                result.Warnings.Add(Resources2.Messages.hbr());
                result.Success = true;
                return result;
            }

            // One transaction covers every wall and is committed after the loop whatever happened
            // to single walls. Changes made before an exception inside ProcessWall therefore stay
            // in the model.
            using (Transaction transaction = new Transaction(_document, Resources2.Messages.hbs()))
            {
                transaction.Start();

                foreach (Wall wall in walls)
                {
                    try
                    {
                        ProcessWall(wall, result);
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add(Resources2.Messages.hbt() + wall?.Id?.ToString() + Resources2.Messages.fyo() + ex.Message);
                    }
                }

                transaction.Commit();
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Walls that are invalid, not curve-based, shorter than the minimum segment length, or
        /// without beam intersections are skipped and leave the result unchanged.
        /// </summary>
        private void ProcessWall(Wall wall, SplitWallsResult result)
        {
            if (wall == null || !wall.IsValidObject) return;

            LocationCurve locationCurve = wall.Location as LocationCurve;
            if (locationCurve == null || locationCurve.Curve == null) return;

            Curve curve = locationCurve.Curve;
            double length = curve.Length;
            if (length < _options.MinSegmentLengthFeet) return;

            List<BeamIntersectionInfo> beams = _beamFinder.FindBeamIntersections(wall);

            if (beams == null || beams.Count == 0) return;

            // Calcular intervalos críticos basados en los límites de las vigas vecinas
            double minLength = _options.MinSegmentLengthFeet;
            // Breakpoints are distances along the wall curve and always include 0 and the full
            // length. A beam end closer than minLength to either wall end is not added, so no
            // sliver below the minimum is cut off; that end part stays with the neighbouring span.
            List<double> breakpoints = new List<double> { 0.0, length };

            foreach (BeamIntersectionInfo beam in beams)
            {
                if (beam.StartDistance > minLength && beam.StartDistance < length - minLength)
                {
                    breakpoints.Add(beam.StartDistance);
                }

                if (beam.EndDistance > minLength && beam.EndDistance < length - minLength)
                {
                    breakpoints.Add(beam.EndDistance);
                }
            }

            // Example with length 20, minLength 1 and one beam from 5 to 12: {0, 20, 5, 12}
            // becomes {0, 5, 12, 20}, giving spans 0–5, 5–12 and 12–20. A beam from 0.5 to 12 adds
            // only 12, so the spans are 0–12 and 12–20.
            breakpoints = MergeBreakpoints(breakpoints, minLength);

            var plans = new List<WallSegmentPlan>();

            for (int index = 0; index < breakpoints.Count - 1; index++)
            {
                double start = breakpoints[index];
                double end = breakpoints[index + 1];

                // A span shorter than the minimum gets no plan, and therefore no new wall later.
                if (end - start < minLength) continue;

                double midpoint = (start + end) / 2.0;

                // A span counts as under a beam when its midpoint lies inside the beam's distance
                // range widened by 0.01 on each side. In the 0–5, 5–12, 12–20 example the
                // midpoints are 2.5, 8.5 and 16, so only the middle span is under the beam.
                List<BeamIntersectionInfo> overlapping = beams.Where(candidate => midpoint >= candidate.StartDistance - 0.01 && midpoint <= candidate.EndDistance + 0.01).ToList();

                bool underBeam = overlapping.Count > 0;
                // When several beams cover the midpoint, the lowest soffit wins, and the element
                // of that same lowest beam becomes the join target. Spans not under a beam store 0
                // as soffit, which ComputeTopOffsets never reads for them.
                double? soffitZ = underBeam ? overlapping.Min(item => item.SoffitZ) : (double?)null;
                BeamIntersectionInfo lowest = underBeam ? overlapping.OrderBy(item => item.SoffitZ).First() : null;

                plans.Add(new WallSegmentPlan
                {
                    StartDistance = start,
                    EndDistance = end,
                    IsUnderBeam = underBeam,
                    TargetSoffitZ = soffitZ ?? 0.0,
                    OverheadElement = lowest?.Element,
                    IsFromLink = lowest?.IsFromLink ?? false
                });
            }

            if (plans.Count == 0) return;

            // -------------------------------------------------------------------------
            // OPTIMIZACIÓN: Si la pared está completa dentro de la luz de una viga (1 solo segmento)
            // ahorramos la eliminación y re-creación masiva: simplemente cambiamos su altura superior.
            // -------------------------------------------------------------------------
            ComputeTopOffsets(wall, plans);

            // With one span the original wall is kept and only its top changes. If that single
            // span is not under a beam, nothing is changed and nothing is counted.
            if (plans.Count == 1)
            {
                WallSegmentPlan single = plans[0];
                if (single.IsUnderBeam)
                {
                    // Solo cambiar parámetros de la pared original
                    SetWallTop(wall, single.TargetTopOffset);

                    // Intentar unir a la viga
                    if (_options.AutoJoinGeometry && !single.IsFromLink && single.OverheadElement != null)
                    {
                        try
                        {
                            // A join is only tried with an element in the same document. Linked
                            // beams are already excluded through IsFromLink, and a failed join is
                            // ignored, so the wall with its new top is still counted.
                            if (single.OverheadElement.Document.Equals(_document) && !JoinGeometryUtils.AreElementsJoined(_document, wall, single.OverheadElement))
                            {
                                JoinGeometryUtils.JoinGeometry(_document, wall, single.OverheadElement);
                            }
                        }
                        catch { }
                    }

                    // A wall that only got a new top counts as one split wall and one segment.
                    result.WallsSplit++; // Cuenta como pared procesada bajo viga
                    result.TotalSegmentsCreated++;
                }
                return;
            }

            // With this option set, a wall with several spans but none under a beam is left alone.
            // Without it, such a wall is still rebuilt from its spans.
            if (_options.OnlyUnderOverheadElements)
            {
                if (!plans.Any(item => item.IsUnderBeam)) return;
            }

            // Recopilar elementos anfitriones (puertas, ventanas y vanos)
            List<InsertInfo> inserts = CollectInserts(wall);

            var newWalls = new List<Wall>();
            ElementId typeId = wall.GetTypeId();
            ElementId levelId = wall.LevelId;
            // Falls back to the base constraint parameter when LevelId is invalid. If both are
            // invalid, the wall is not split.
            if (levelId == ElementId.InvalidElementId)
            {
                // Intentar obtenerlo por parámetro
                levelId = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId() ?? ElementId.InvalidElementId;
            }

            if (levelId == ElementId.InvalidElementId) return;

            // This height (10.0 when the parameter is missing) is only used to create the wall;
            // CopyWallProperties then sets the real top from the plan. A missing structural
            // parameter makes the comparison null != 0, which is true, so the new walls are then
            // created as structural.
            double height = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 10.0;
            bool structural = wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() != 0;

            foreach (WallSegmentPlan segment in plans)
            {
                // Curves that are neither lines nor arcs come back as null and are skipped, so
                // there can be fewer new walls than plans.
                Curve segmentCurve = TrimCurve(curve, segment.StartDistance, segment.EndDistance, length);
                if (segmentCurve == null) continue;

                // New walls start on the original's level with base offset 0 and no flip; the base
                // offset and the flip are copied afterwards.
                Wall newWall = Wall.Create(_document, segmentCurve, typeId, levelId, height, 0.0, false, structural);

                if (newWall != null)
                {
                    // Heredar propiedades de la pared original
                    CopyWallProperties(wall, newWall, segment);

                    // Uses the same join rule as the single-span branch: only non-linked beams in
                    // this document, and failures are ignored.
                    if (_options.AutoJoinGeometry && segment.IsUnderBeam && !segment.IsFromLink && segment.OverheadElement != null)
                    {
                        try
                        {
                            if (segment.OverheadElement.Document.Equals(_document) && !JoinGeometryUtils.AreElementsJoined(_document, newWall, segment.OverheadElement))
                            {
                                JoinGeometryUtils.JoinGeometry(_document, newWall, segment.OverheadElement);
                            }
                        }
                        catch { }
                    }

                    newWalls.Add(newWall);
                }
            }

            // The original wall is replaced only when at least one new wall was created; otherwise
            // it stays as it was.
            if (newWalls.Count > 0)
            {
                result.WallsSplit++;
                result.TotalSegmentsCreated += newWalls.Count;

                // Unir los nuevos segmentos entre sí de forma secuencial
                for (int index = 0; index < newWalls.Count - 1; index++)
                {
                    // Plans run in order along the curve, so neighbouring list entries are
                    // neighbouring segments and each one is joined only to the next. A failed join
                    // is ignored.
                    try
                    {
                        Wall current = newWalls[index];
                        Wall next = newWalls[index + 1];
                        if (current.IsValidObject && next.IsValidObject && !JoinGeometryUtils.AreElementsJoined(_document, current, next))
                        {
                            JoinGeometryUtils.JoinGeometry(_document, current, next);
                        }
                    }
                    catch { }
                }

                // Eliminar la pared original
                try
                {
                    // Deletion comes after the new walls exist and are joined. CollectInserts has
                    // already read the inserts from this wall, so RestoreInserts can still
                    // recreate them. If the delete fails, the error is ignored and the original
                    // stays next to its segments.
                    _document.Delete(wall.Id);
                }
                catch { }

                // Restaurar elementos anfitriones
                RestoreInserts(inserts, newWalls, result);
            }
        }

        /// <summary>
        /// For spans under a beam, the top target is the soffit minus the clearance, raised to at
        /// least 0.5 above the bottom of the wall's bounding box. With a top constraint level it
        /// becomes an offset from that level; otherwise it is an unconnected height above baseZ of
        /// at least 0.5. Example: soffit 12.0, clearance 0.1 and top level at 12.5 give -0.6; with
        /// no top level and baseZ 0 the result is 11.9. Other spans keep the original top offset or
        /// unconnected height.
        /// </summary>
        private void ComputeTopOffsets(Wall wall, List<WallSegmentPlan> plans)
        {
            Parameter topConstraint = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            // WALL_HEIGHT_TYPE holds the top constraint level id; an invalid id means the wall
            // uses an unconnected height.
            bool hasTopConstraint = topConstraint != null && topConstraint.AsElementId() != ElementId.InvalidElementId;

            double topOffset = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0.0;
            double unconnectedHeight = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 10.0;

            BoundingBoxXYZ bounds = wall.get_BoundingBox(null);
            // baseZ is the lowest point of the wall's bounding box, or 0 when the wall has no box.
            double baseZ = bounds?.Min.Z ?? 0.0;

            Level topLevel = null;
            double topElevation = 0.0;
            if (hasTopConstraint)
            {
                topLevel = _document.GetElement(topConstraint.AsElementId()) as Level;
                if (topLevel != null)
                {
                    topElevation = topLevel.Elevation;
                }
            }

            foreach (WallSegmentPlan plan in plans)
            {
                if (plan.IsUnderBeam)
                {
                    // Soffit de la viga - Clearance
                    double targetZ = plan.TargetSoffitZ - _options.ClearanceFeet;

                    // No permitir que la pared tenga altura <= 0 o menos piso
                    double minimumZ = baseZ + 0.5; // Mínimo de 6 pulgadas
                    if (targetZ < minimumZ) targetZ = minimumZ;

                    // If the constraint id is valid but does not resolve to a Level, the else
                    // branch treats the target as an unconnected height.
                    if (hasTopConstraint && topLevel != null)
                    {
                        // Altura relativa al nivel
                        plan.TargetTopOffset = targetZ - topElevation;
                    }
                    else
                    {
                        // Altura ilimitada: el desplazamiento superior es desde el piso absoluto
                        plan.TargetTopOffset = Math.Max(0.5, targetZ - baseZ);
                    }
                }
                else
                {
                    // Mantener el valor original
                    plan.TargetTopOffset = hasTopConstraint ? topOffset : unconnectedHeight;
                }
            }
        }

        /// <summary>
        /// Writes the top offset when the wall has a top constraint, and otherwise the unconnected
        /// height, each only when the parameter is writable. Unconnected heights of 0.5 or less are
        /// ignored, which leaves the current height in place.
        /// </summary>
        private void SetWallTop(Wall wall, double topValue)
        {
            Parameter topConstraint = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            if (topConstraint != null && topConstraint.AsElementId() != ElementId.InvalidElementId)
            {
                Parameter topOffset = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                if (topOffset != null && !topOffset.IsReadOnly)
                {
                    topOffset.Set(topValue);
                }
            }
            else
            {
                Parameter unconnectedHeight = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                if (unconnectedHeight != null && !unconnectedHeight.IsReadOnly && topValue > 0.5)
                {
                    unconnectedHeight.Set(topValue);
                }
            }
        }

        /// <summary>
        /// Each step has its own try block, so one failing parameter does not stop the others. Only
        /// parameters that exist and are writable on the target are set.
        /// </summary>
        private void CopyWallProperties(Wall source, Wall target, WallSegmentPlan plan)
        {
            // Coincidencias de orientación
            if (source.Flipped)
            {
                try { target.Flip(); } catch { }
            }

            try
            {
                // Allows joins at both ends (0 and 1), so the segments can join each other and the
                // walls around them.
                WallUtils.AllowWallJoinAtEnd(target, 0);
                WallUtils.AllowWallJoinAtEnd(target, 1);
            }
            catch { }

            // Locación de las líneas
            try
            {
                Parameter sourceKeyRef = source.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
                Parameter targetKeyRef = target.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
                if (sourceKeyRef != null && targetKeyRef != null && !targetKeyRef.IsReadOnly)
                {
                    targetKeyRef.Set(sourceKeyRef.AsInteger());
                }
            }
            catch { }

            // Offset base
            try
            {
                double baseOffset = source.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0;
                Parameter targetBaseOffset = target.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                if (targetBaseOffset != null && !targetBaseOffset.IsReadOnly)
                {
                    targetBaseOffset.Set(baseOffset);
                }
            }
            catch { }

            // Control de Altura (Base/Top constraints)
            Parameter sourceTopConstraint = source.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            // Follows the source's height mode. A constrained source gives the target the same top
            // level plus the plan's offset. An unconnected source gives it the plan's height when
            // that is above 0.5.
            if (sourceTopConstraint != null && sourceTopConstraint.AsElementId() != ElementId.InvalidElementId)
            {
                // Usa topes (top constraint)
                try
                {
                    Parameter targetTopConstraint = target.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                    if (targetTopConstraint != null && !targetTopConstraint.IsReadOnly)
                    {
                        targetTopConstraint.Set(sourceTopConstraint.AsElementId());
                    }

                    Parameter targetTopOffset = target.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                    if (targetTopOffset != null && !targetTopOffset.IsReadOnly)
                    {
                        targetTopOffset.Set(plan.TargetTopOffset);
                    }
                }
                catch { }
            }
            else
            {
                // Altura ilimitada
                try
                {
                    Parameter targetHeight = target.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                    if (targetHeight != null && !targetHeight.IsReadOnly && plan.TargetTopOffset > 0.5)
                    {
                        targetHeight.Set(plan.TargetTopOffset);
                    }
                }
                catch { }
            }

            // --- Matching Instance Properties ---

            // Copiar delimitación de habitaciones (WALL_ATTR_ROOM_BOUNDING)
            try
            {
                // When the source parameter is missing the default is 1, so the segment is set as
                // room bounding.
                int roomBounding = source.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)?.AsInteger() ?? 1;
                Parameter targetRoomBounding = target.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                if (targetRoomBounding != null && !targetRoomBounding.IsReadOnly)
                {
                    targetRoomBounding.Set(roomBounding);
                }
            }
            catch { }

            // Copiar Fasing (PHASE_CREATED y PHASE_DEMOLISHED)
            try
            {
                ElementId phaseCreated = source.get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId();
                // Phases are copied only when the source has a valid id; otherwise the new wall
                // keeps the phase it was created with.
                if (phaseCreated != (ElementId)null && phaseCreated != ElementId.InvalidElementId)
                {
                    Parameter targetPhaseCreated = target.get_Parameter(BuiltInParameter.PHASE_CREATED);
                    if (targetPhaseCreated != null && !targetPhaseCreated.IsReadOnly)
                    {
                        targetPhaseCreated.Set(phaseCreated);
                    }
                }

                ElementId phaseDemolished = source.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId();
                if (phaseDemolished != (ElementId)null && phaseDemolished != ElementId.InvalidElementId)
                {
                    Parameter targetPhaseDemolished = target.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                    if (targetPhaseDemolished != null && !targetPhaseDemolished.IsReadOnly)
                    {
                        targetPhaseDemolished.Set(phaseDemolished);
                    }
                }
            }
            catch { }

            // Copiar Comentarios (ALL_MODEL_INSTANCE_COMMENTS)
            try
            {
                string comments = source.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                // Empty comments and marks are not copied, so the target keeps its own value.
                if (!string.IsNullOrEmpty(comments))
                {
                    Parameter targetComments = target.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (targetComments != null && !targetComments.IsReadOnly)
                    {
                        targetComments.Set(comments);
                    }
                }
            }
            catch { }

            // Copiar Identify Data Mark (ALL_MODEL_MARK)
            try
            {
                string mark = source.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                if (!string.IsNullOrEmpty(mark))
                {
                    Parameter targetMark = target.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    if (targetMark != null && !targetMark.IsReadOnly)
                    {
                        targetMark.Set(mark);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Lines are cut by measuring the distances from the first endpoint along the unit
        /// direction. Example: a line from (0,0,0) to (20,0,0) cut at 5 and 12 gives (5,0,0) to
        /// (12,0,0). Arcs turn the distances into normalized parameters clamped to 0–1 and rebuild
        /// the arc through its start, middle and end points. Any other curve type returns null.
        /// </summary>
        private Curve TrimCurve(Curve curve, double startDistance, double endDistance, double totalLength)
        {
            if (curve is Line)
            {
                var origin = curve.GetEndPoint(0);
                var direction = (curve.GetEndPoint(1) - origin).Normalize();

                var startPoint = origin + startDistance * direction;
                var endPoint = origin + endDistance * direction;

                return Line.CreateBound(startPoint, endPoint);
            }
            else if (curve is Arc)
            {
                // Para arcos, usamos un recorte paramétrico
                double startParam = Math.Max(0.0, Math.Min(1.0, startDistance / totalLength));
                double endParam = Math.Max(0.0, Math.Min(1.0, endDistance / totalLength));

                var arcStart = curve.Evaluate(startParam, true);
                var arcMiddle = curve.Evaluate((startParam + endParam) / 2.0, true);
                var arcEnd = curve.Evaluate(endParam, true);

                return Arc.Create(arcStart, arcEnd, arcMiddle);
            }

            return null;
        }

        /// <summary>
        /// Sorts the values, removes duplicates and drops any point closer than minSpacing to the
        /// last point kept. Example with minSpacing 1: {0, 5, 5.4, 20} becomes {0, 5, 20}. The
        /// input must not be empty because Max is taken; ProcessWall always passes 0 and the
        /// length.
        /// </summary>
        private List<double> MergeBreakpoints(List<double> values, double minSpacing)
        {
            var sorted = values.OrderBy(value => value).Distinct().ToList();
            var merged = new List<double>();

            foreach (var point in sorted)
            {
                if (merged.Count == 0)
                {
                    merged.Add(point);
                }
                else
                {
                    var last = merged[merged.Count - 1];
                    if (point - last >= minSpacing)
                    {
                        merged.Add(point);
                    }
                }
            }

            // The largest value must end the list. If the last kept point is within minSpacing of
            // it, that point is replaced by the maximum; otherwise the maximum is added when it is
            // missing.
            double max = values.Max();
            if (merged.Count > 1 && max - merged[merged.Count - 1] < minSpacing)
            {
                merged[merged.Count - 1] = max;
            }
            else
            {
                if (!merged.Contains(max))
                {
                    merged.Add(max);
                }
            }

            return merged;
        }

        /// <summary>
        /// FindInserts is asked for rectangular openings and shared embedded inserts, but not for
        /// shadows or embedded walls. Family instances need a point location and a symbol, and
        /// their level falls back to the wall's level. Openings are kept only when rectangular,
        /// with two boundary corners and their midpoint. An exception ends the scan and returns
        /// what was collected so far.
        /// </summary>
        private List<InsertInfo> CollectInserts(Wall wall)
        {
            var inserts = new List<InsertInfo>();
            try
            {
                IList<ElementId> insertIds = wall.FindInserts(true, false, false, true);
                if (insertIds == null || insertIds.Count == 0) return inserts;

                foreach (ElementId insertId in insertIds)
                {
                    Element element = _document.GetElement(insertId);
                    if (element == null || !element.IsValidObject) continue;

                    if (element is FamilyInstance instance)
                    {
                        LocationPoint location = instance.Location as LocationPoint;
                        if (location != null && instance.Symbol != null)
                        {
                            var info = new InsertInfo
                            {
                                insertId = insertId,
                                Symbol = instance.Symbol,
                                Location = location.Point,
                                Level = _document.GetElement(instance.LevelId) as Level ?? _document.GetElement(wall.LevelId) as Level,
                                StructuralType = instance.StructuralType,
                                HandFlipped = instance.HandFlipped,
                                FacingFlipped = instance.FacingFlipped
                            };

                            try
                            {
                                Parameter sillHeight = instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                                if (sillHeight != null && sillHeight.HasValue)
                                {
                                    // Offset is set only when the sill height has a value, and
                                    // RestoreInserts restores it only in that case.
                                    info.Offset = sillHeight.AsDouble();
                                }
                                // The comments parameter goes into Mark and the mark parameter
                                // into Comments. RestoreInserts writes them back the same way, so
                                // each value returns to the parameter it came from.
                                info.Mark = instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
                                info.Comments = instance.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                            }
                            catch { }

                            inserts.Add(info);
                        }
                    }
                    else if (element is Opening opening)
                    {
                        if (opening.IsRectBoundary)
                        {
                            IList<XYZ> boundary = opening.BoundaryRect;
                            if (boundary != null && boundary.Count >= 2)
                            {
                                inserts.Add(new InsertInfo
                                {
                                    insertId = insertId,
                                    IsRectBoundary = true,
                                    BoundaryStart = boundary[0],
                                    BoundaryEnd = boundary[1],
                                    Location = (boundary[0] + boundary[1]) / 2.0
                                });
                            }
                        }
                    }
                }
            }
            catch { }

            return inserts;
        }

        /// <summary>
        /// Each insert goes to the new wall whose location curve is closest to its stored point,
        /// measured by projecting that point onto each curve; on equal distances the earlier wall
        /// wins. Example: with segments 0–5, 5–12 and 12–20 along the x axis, a door at x = 8 is 3
        /// from the first, 0 from the middle and 4 from the last, so the middle one hosts it. A
        /// failure adds a warning naming the insert id, and the other inserts continue.
        /// </summary>
        private void RestoreInserts(List<InsertInfo> inserts, List<Wall> walls, SplitWallsResult result)
        {
            if (inserts == null || inserts.Count == 0 || walls == null || walls.Count == 0) return;

            foreach (var insert in inserts)
            {
                try
                {
                    Wall host = null;
                    double closest = double.MaxValue;

                    foreach (var candidate in walls)
                    {
                        if (candidate.IsValidObject)
                        {
                            LocationCurve candidateCurve = candidate.Location as LocationCurve;
                            if (candidateCurve?.Curve == null) continue;

                            // Proyectar punto sobre la nueva pared
                            IntersectionResult projection = candidateCurve.Curve.Project(insert.Location);
                            if (projection != null)
                            {
                                double distance = projection.Distance;
                                if (distance < closest)
                                {
                                    closest = distance;
                                    host = candidate;
                                }
                            }
                        }
                    }

                    if (host == null) continue;

                    if (insert.IsRectBoundary)
                    {
                        // Rectangular openings are recreated on the chosen host from their two
                        // stored corners.
                        _document.Create.NewOpening(host, insert.BoundaryStart, insert.BoundaryEnd);
                    }
                    else if (insert.Symbol != null)
                    {
                        // Crear instancia en la nueva pared
                        if (!insert.Symbol.IsActive)
                        {
                            // An inactive symbol has to be activated before instances of it can be
                            // placed.
                            insert.Symbol.Activate();
                        }

                        // Uses the stored level, or the host's level when none was stored.
                        Level level = insert.Level ?? _document.GetElement(host.LevelId) as Level;
                        FamilyInstance instance = _document.Create.NewFamilyInstance(insert.Location, insert.Symbol, host, level, insert.StructuralType);

                        if (instance != null)
                        {
                            // Mantener orientaciones
                            if (instance.CanFlipFacing && instance.FacingFlipped != insert.FacingFlipped)
                            {
                                try { instance.flipFacing(); } catch { }
                            }
                            if (instance.CanFlipHand && instance.HandFlipped != insert.HandFlipped)
                            {
                                try { instance.flipHand(); } catch { }
                            }

                            // Restaurar parámetros de antepecho
                            if (insert.Offset.HasValue)
                            {
                                Parameter sillHeight = instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                                if (sillHeight != null && !sillHeight.IsReadOnly)
                                {
                                    try { sillHeight.Set(insert.Offset.Value); } catch { }
                                }
                            }

                            // Restaurar identificadores
                            if (!string.IsNullOrEmpty(insert.Mark))
                            {
                                Parameter commentsParameter = instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                                if (commentsParameter != null && !commentsParameter.IsReadOnly)
                                {
                                    try { commentsParameter.Set(insert.Mark); } catch { }
                                }
                            }

                            if (!string.IsNullOrEmpty(insert.Comments))
                            {
                                Parameter markParameter = instance.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                                if (markParameter != null && !markParameter.IsReadOnly)
                                {
                                    try { markParameter.Set(insert.Comments); } catch { }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    result.Warnings.Add(Resources2.Messages.hbu() + insert.insertId + Resources2.Messages.fyo() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Holds one stored insert. Family instances use the symbol, level, structural type, flips,
        /// sill offset and the two texts. Rectangular openings set IsRectBoundary and the two
        /// boundary corners. Both kinds fill Location, which is used for the nearest-wall search.
        /// </summary>
        private class InsertInfo
        {
            public ElementId insertId;
            public FamilySymbol Symbol;
            public XYZ Location;
            public Level Level;
            public Autodesk.Revit.DB.Structure.StructuralType StructuralType;
            public bool HandFlipped;
            public bool FacingFlipped;
            public double? Offset;
            public string Mark;
            public string Comments;
            public bool IsRectBoundary;
            public XYZ BoundaryStart;
            public XYZ BoundaryEnd;
        }
    }
}
