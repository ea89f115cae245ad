/*
 * Plans and places exterior dimension strings for a building's outer walls in the active view, all
 * within one Revit transaction. AnalyzeExterior collects walls by scope and has FacadeAnalyzer
 * turn them into footprints, which it caches in static fields. CreateDimensions can first hide
 * walls without a structural layer, then calls AnalyzeExterior inside its open transaction so the
 * footprints reflect only the walls still visible. It then creates each planned request from
 * ExteriorDimensioner, retrying with fallback references when needed. The transaction commits only
 * when at least one dimension exists, and walls it hid are unhidden before the transaction ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalroLix.Dimensions.Exterior.Models;

namespace DimensionTools
{
    /// <summary>
    /// Performs exterior dimensioning.
    /// </summary>
    public static class ExteriorDimensionService
    {
        // Stored footprints from the last analysis - used for dimension creation
        private static List<BuildingFootprint>? _lastFootprints;
        /// <summary>
        /// Set together with _lastFootprints, and only when analysis yields footprints; both are
        /// reset to null at the start of every analysis.
        /// </summary>
        private static ExteriorAnalysisResult? _lastResult;

        /// <summary>
        /// Analyzes walls and builds the building footprints used for exterior dimensioning.
        /// </summary>
        /// <param name="doc">Active Revit document</param>
        /// <param name="uidoc">Active UI document</param>
        /// <returns>Analysis result containing footprint data and status</returns>
        public static ExteriorAnalysisResult AnalyzeExterior(Document? doc, UIDocument? uidoc, ExteriorDimensionSettings settings)
        {
            // Clearing first means any early return below leaves the cache null, so
            // CreateDimensions sees no footprints rather than those of an earlier run.
            _lastFootprints = null;
            _lastResult = null;

            if (doc == null)
            {
                var emptyResult = new ExteriorAnalysisResult();
                emptyResult.AddError(Resources2.Messages.NoDocument());
                return emptyResult;
            }

            // GetWalls swallows its own exceptions and returns an empty list, so a collection
            // failure ends up as the no-walls warning rather than an error.
            List<Wall> walls = GetWalls(doc, uidoc, settings.Scope);

            if (walls.Count == 0)
            {
                var emptyResult = new ExteriorAnalysisResult();
                emptyResult.AddWarning(Resources2.Messages.NoWallsFound());
                emptyResult.LogMessages.Add(Resources2.Messages.NoWallsInScope());
                return emptyResult;
            }

            // Filled by BuildFootprints and copied into whichever result is returned, so footprint
            // warnings surface even when no footprint could be built.
            List<string> warnings = new List<string>();

            List<BuildingFootprint> footprints = FacadeAnalyzer.BuildFootprints(doc, walls, warnings, settings);

            if (footprints.Count == 0)
            {
                var emptyResult = new ExteriorAnalysisResult();
                emptyResult.AddWarning(Resources2.Messages.CouldNotCreateFootprint());
                foreach (var warning in warnings)
                {
                    emptyResult.AddWarning(warning);
                }
                return emptyResult;
            }

            // Warnings from footprint building are appended after those the analyzer produced
            // itself.
            var result = ExteriorAnalyzer.AnalyzeExterior(footprints, settings);

            foreach (var warning in warnings)
            {
                result.AddWarning(warning);
            }

            // The cache is written only on this success path; CreateDimensions reads
            // _lastFootprints instead of the returned result.
            _lastFootprints = footprints;
            _lastResult = result;

            return result;
        }

        /// <summary>
        /// Runs analysis, planning and creation in one transaction and reports the outcome through
        /// the result's errors, warnings and log lines; a missing document or active view returns
        /// an error before any transaction starts.
        /// </summary>
        public static ExteriorAnalysisResult CreateDimensions(Document? doc, UIDocument? uidoc, ExteriorDimensionSettings settings)
        {
            var result = new ExteriorAnalysisResult();

            if (doc == null)
            {
                result.AddError(Resources2.Messages.NoDocument());
                return result;
            }

            View? originalView = doc.ActiveView;
            if (originalView == null)
            {
                result.AddError(Resources2.Messages.NoActiveView());
                return result;
            }

            // Uses the named type when one is set and found, otherwise the first linear type; it
            // can still be null and is passed on to DimensionFactory as is.
            Autodesk.Revit.DB.DimensionType? dimensionType = null;
            if (!string.IsNullOrEmpty(settings.SelectedDimensionTypeName))
            {
                dimensionType = DimensionTypeFinder.FindDimensionTypeByName(doc, settings.SelectedDimensionTypeName);
            }
            if (dimensionType == null)
            {
                dimensionType = DimensionTypeFinder.FindFirstLinearDimensionType(doc);
            }

            using (Transaction transaction = new Transaction(doc, Resources2.Messages.TransactionDimension()))
            {
                // Failure handling is configured before Start so FailureWarningPreprocessor is
                // attached to every failure this transaction raises.
                FailureHandlingOptions failOpt = transaction.GetFailureHandlingOptions();
                failOpt.SetFailuresPreprocessor(new FailureWarningPreprocessor());
                transaction.SetFailureHandlingOptions(failOpt);
                transaction.Start();

                // Records only the walls this run hid, so both restore paths unhide nothing the
                // user had hidden already.
                List<ElementId> hiddenElementIds = new List<ElementId>();

                try
                {
                    // Hides visible, hideable walls with no structural layer so the following
                    // analysis, which skips hidden walls, builds footprints from the remaining
                    // walls only.
                    if (settings != null && settings.IgnoreFinishLayers)
                    {
                        // Any error while hiding is swallowed; hiddenElementIds is assigned only
                        // after HideElements returns, so a failure leaves it empty and analysis
                        // proceeds with every wall.
                        try
                        {
                            var wallIds = new FilteredElementCollector(doc, originalView.Id)
                                          .OfClass(typeof(Wall))
                                          .Cast<Wall>()
                                          .Where(w => !FacadeAnalyzer.HasStructuralLayer(w) && w.CanBeHidden(originalView) && !w.IsHidden(originalView))
                                          .Select(w => w.Id)
                                          .ToList();

                            if (wallIds.Count > 0)
                            {
                                originalView.HideElements(wallIds);
                                hiddenElementIds = wallIds;
                                // Regeneration makes the new hidden state visible to IsHidden
                                // before AnalyzeExterior collects walls.
                                doc.Regenerate();
                            }
                        }
                        catch { }
                    }

                    // Runs inside the open transaction and after the hiding step; only its
                    // warnings are copied here, and the footprints are read back from the static
                    // cache.
                    var analysisResult = AnalyzeExterior(doc, uidoc, settings);
                    foreach (var warning in analysisResult.Warnings)
                    {
                        result.AddWarning(warning);
                    }

                    var footprints = _lastFootprints;
                    // Rolling back also undoes the hiding, so the finally block sees an ended
                    // transaction and skips unhiding.
                    if (footprints == null || footprints.Count == 0)
                    {
                        result.AddError(Resources2.Messages.NoFootprintRunAnalyze());
                        foreach (var logMsg in analysisResult.LogMessages)
                        {
                            result.LogMessages.Add(logMsg);
                        }
                        transaction.RollBack();
                        return result;
                    }

                    List<string> plannedPlacementWarnings;
                    // Placement warnings from planning are reported even when no dimension gets
                    // planned.
                    List<DimensionRequest> plannedDimensions = ExteriorDimensioner.GenerateDimensions(doc, originalView, footprints, settings, out plannedPlacementWarnings);
                    foreach (var plannedWarning in plannedPlacementWarnings)
                    {
                        result.AddWarning(plannedWarning);
                    }

                    // With nothing planned the hiding is rolled back and a warning, not an error,
                    // is returned.
                    if (plannedDimensions.Count == 0)
                    {
                        transaction.RollBack();
                        result.AddWarning(Resources2.Messages.NoDimensionsPlanned());
                        result.LogMessages.Add(Resources2.Messages.ExecutionPlanningStopped());
                        return result;
                    }

                    int createdCount = 0;
                    foreach (var plannedDimension in plannedDimensions)
                    {
                        string modelFailureReason;
                        var modelDimension = DimensionFactory.CreateDimension(
                            doc,
                            originalView,
                            plannedDimension.DimensionLine,
                            plannedDimension.References,
                            dimensionType,
                            out modelFailureReason);

                        // The fallback is tried only when the primary attempt returned null and it
                        // holds at least two references; its failure reason is discarded, so any
                        // warning quotes the primary reason.
                        if (modelDimension == null && plannedDimension.FallbackReferences != null && plannedDimension.FallbackReferences.Size >= 2)
                        {
                            string plannedFailureReason;
                            var plannedFallbackDimension = DimensionFactory.CreateDimension(
                                doc,
                                originalView,
                                plannedDimension.DimensionLine,
                                plannedDimension.FallbackReferences,
                                dimensionType,
                                out plannedFailureReason);

                            modelDimension = plannedFallbackDimension;
                        }

                        // A failed request with an empty primary reason is only absent from the
                        // created count and produces no warning.
                        if (modelDimension != null)
                        {
                            createdCount++;
                        }
                        else if (!string.IsNullOrEmpty(modelFailureReason))
                        {
                            result.AddWarning(string.Format(Resources2.Messages.CreationFailedWarningFormat(), plannedDimension.Description ?? Resources2.Messages.DimensionDescriptionPrefix(), modelFailureReason));
                        }
                    }

                    // Visibility is restored before Commit so hiding the finish walls never
                    // becomes a saved view change.
                    if (hiddenElementIds.Count > 0)
                    {
                        try
                        {
                            // Only walls that still exist and are still hidden are unhidden;
                            // clearing the list afterwards stops the finally block from repeating
                            // the work.
                            var idsToRestore = hiddenElementIds.Where(id => doc.GetElement(id)?.IsHidden(originalView) == true).ToList();
                            if (idsToRestore.Count > 0)
                            {
                                originalView.UnhideElements(idsToRestore);
                                hiddenElementIds.Clear();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Restoration must succeed before committing; otherwise roll back to avoid permanent visibility changes.
                            try
                            {
                                // Restoration failed, so the whole transaction is undone instead,
                                // including any dimensions created above.
                                if (transaction.HasStarted() && !transaction.HasEnded())
                                {
                                    transaction.RollBack();
                                }
                            }
                            catch { }

                            result.AddError(Resources2.Messages.HiddenElementsRestoreFailed() + ex.Message);
                            return result; // rolled back; no created elements
                        }
                    }

                    // For example, 5 planned and 0 created rolls everything back and reports an
                    // error, while the log below still records planned 5, created 0.
                    if (createdCount > 0)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        transaction.RollBack();
                        result.AddError(Resources2.Messages.NoDimensionsCreatedError());
                    }

                    // Summary log lines are written on both the commit and the rollback paths.
                    result.LogMessages.Add(Resources2.Messages.ExecutionCompleted());
                    result.LogMessages.Add(string.Format(Resources2.Messages.ExecutionPlannedFormat(), plannedDimensions.Count));
                    result.LogMessages.Add(string.Format(Resources2.Messages.ExecutionCreatedFormat(), createdCount));
                    result.LogMessages.Add(string.Format(Resources2.Messages.ExecutionWarningsFormat(), result.WarningCount));

                    if (createdCount > 0)
                    {
                        result.LogMessages.Add(Resources2.Messages.ResultFooptintCleared());
                    }

                    // The footprints are dropped after a creation pass so a later call cannot
                    // reuse them; _lastResult is left as it was.
                    _lastFootprints = null;
                    return result;
                }
                finally
                {
                    // Ensure hidden walls are restored on early exit
                    if (hiddenElementIds.Count > 0)
                    {
                        try
                        {
                            // Only acts while the transaction is still open, which happens when an
                            // exception escapes the try block; after Commit or RollBack it does
                            // nothing.
                            if (transaction.HasStarted() && !transaction.HasEnded())
                            {
                                var idsToRestore = hiddenElementIds.Where(id => doc.GetElement(id)?.IsHidden(originalView) == true).ToList();
                                if (idsToRestore.Count > 0)
                                {
                                    originalView.UnhideElements(idsToRestore);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        #region Helper Methods

        /// <summary>
        /// Collect walls based on selected scope.
        /// </summary>
        private static List<Wall> GetWalls(Document doc, UIDocument? uidoc, ExteriorDimensionScope scope)
        {
            // Unrecognised scope values fall through the switch and return this empty list.
            var walls = new List<Wall>();
            try
            {
                switch (scope)
                {
                    case ExteriorDimensionScope.ActiveView:
                        var activeView = doc.ActiveView;
                        if (activeView != null)
                        {
                            // Keeps walls that have a location curve and are not hidden in the
                            // view, which excludes walls hidden by the finish-layer pass.
                            walls = new FilteredElementCollector(doc, activeView.Id)
                                .OfClass(typeof(Wall))
                                .Cast<Wall>()
                                .Where(w => w.Location is LocationCurve && !w.IsHidden(activeView))
                                .ToList();
                        }
                        break;

                    case ExteriorDimensionScope.SelectedElements:
                        if (uidoc != null)
                        {
                            var selection = uidoc.Selection.GetElementIds();
                            foreach (ElementId id in selection)
                            {
                                Element element = doc.GetElement(id);
                                if (element is Wall wall && wall.Location is LocationCurve)
                                {
                                    // Selected walls are kept when there is no active view or when
                                    // they are visible in it.
                                    if (doc.ActiveView == null || !wall.IsHidden(doc.ActiveView))
                                    {
                                        walls.Add(wall);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            catch
            {
                // Fallback - return empty list
            }
            // In the selection case, an exception partway through the loop returns the walls added
            // up to that point.
            return walls;
        }

        #endregion
    }

}
