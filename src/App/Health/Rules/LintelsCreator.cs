/*
 * Finds door and window openings and decides, opening by opening, whether a lintel belongs above
 * it. It then either only tallies the outcome (CreateLintels) or places real beams in one
 * transaction, joins them to the wall and marks them (CreateLintelsWithBeamType). Both paths take
 * the same steps: build the opening info, drop invalid openings, compute the lintel top elevation,
 * optionally skip openings with a lintel nearby, and record an item result that
 * LintelReportBuilder turns into one log line. The pick-list strings come back through the
 * settings. The schedule methods collect lintels, then preview, create or update a schedule in a
 * separate transaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.FamilyAnalysis;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.Lintels.Helpers;
using RalroLix.Lintels.Models;
using ScheduleExport;

namespace App.Health.Rules
{
    /// <summary>
    /// نقطة دخول خدمة إنشاء الأعتاب فوق الفتحات.
    /// تعتمد على LintelSettingsModel و LintelExecutionResult و LintelCreationItemResult الموجودة في المشروع.
    /// </summary>
    public class LintelsCreator : ILintelScheduleService
    {
        /// <summary>
        /// Builds the beam-type pick list from every structural framing family type, ordered by
        /// family name and then type name, each shown as "Family : Type".
        /// GetBeamSymbolByDisplayName matches this same form, so the two formats have to change
        /// together.
        /// </summary>
        public List<string> GetFamilyTypeNames(Document doc)
        {
            List<string> options = new List<string>();
            if (doc is null)
            {
                return options;
            }

            // Any failure while collecting is swallowed, so the list keeps whatever was gathered
            // before it and the caller always gets a list back.
            try
            {
                FilteredElementCollector collector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .OfClass(typeof(FamilySymbol));

                foreach (FamilySymbol symbol in collector
                    .Cast<FamilySymbol>()
                    .OrderBy(item => item.FamilyName)
                    .ThenBy(item => item.Name))
                {
                    // Types that are no longer valid objects are left out of the list.
                    if (symbol is null || !symbol.IsValidObject)
                    {
                        continue;
                    }

                    string display = symbol.FamilyName + " : " + symbol.Name;
                    options.Add(display);
                }
            }
            catch
            {
            }

            // When there are no framing types, or collection failed before any was added, a single
            // localized fallback entry is offered so the list is never empty. It is plain text and
            // is not looked up here.
            if (options.Count == 0)
            {
                options.Add(LintelCreatorLocalization.GetText("Custom 20x30cm"));
            }

            return options;
        }

        /// <summary>
        /// Returns the localized "(Automatic)" choice first, then every level name in ascending
        /// elevation. With a null document or a failed collection, the list holds at least the
        /// automatic entry.
        /// </summary>
        public List<string> GetLevelNames(Document doc)
        {
            List<string> levels = new List<string> { LintelCreatorLocalization.GetText("(Automatic)") };

            if (doc is null)
            {
                return levels;
            }

            try
            {
                foreach (Level level in new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(item => item.Elevation))
                {
                    if (level is not null && level.IsValidObject)
                    {
                        levels.Add(level.Name);
                    }
                }
            }
            catch
            {
            }

            return levels;
        }

        /// <summary>
        /// Delegates entirely to ScheduleLookup, the same source AnalyzeLintelSchedule uses to
        /// count existing schedules.
        /// </summary>
        public List<string> GetScheduleNames(Document doc)
        {
            return ScheduleLookup.GetAvailableSchedules(doc);
        }

        /// <summary>
        /// Dry run: walks every collected opening through the same checks as
        /// CreateLintelsWithBeamType but opens no transaction and places nothing. The counts
        /// therefore report how many lintels would be created and how many openings would be
        /// skipped.
        /// </summary>
        public LintelExecutionResult CreateLintels(Document doc, UIDocument uiDoc, LintelSettingsModel settings)
        {
            LintelExecutionResult executionResult = new LintelExecutionResult();
            Stopwatch stopwatch = Stopwatch.StartNew();

            // With no document nothing is collected; Success is set to false and the reason goes
            // to both Errors and LogMessages.
            if (doc is null)
            {
                executionResult.Success = false;
                executionResult.Errors.Add(LintelCreatorLocalization.NoActiveDocument);
                executionResult.LogMessages.Add(LintelCreatorLocalization.GetText("Execution stopped because doc is null."));
                return executionResult;
            }

            try
            {
                // The summary holds the per-opening results and the totals that
                // LintelReportBuilder formats. TotalOpeningsFound is filled right after
                // collection.
                LintelCreationResult summary = new LintelCreationResult { TotalOpeningsFound = 0 };
                List<Element> rawOpenings = OpeningCollector.CollectOpenings(doc, uiDoc, settings);
                summary.TotalOpeningsFound = rawOpenings.Count;

                int createdCount = 0;
                int skippedExistingCount = 0;
                int skippedInvalidCount = 0;

                // Every opening adds exactly one item result, whichever path it takes, so
                // ItemResults.Count equals TotalOpeningsFound at the end.
                foreach (Element rawElement in rawOpenings)
                {
                    // The id is read before validation so that even a null entry is reported, as
                    // InvalidElementId.
                    LintelCreationItemResult itemResult = new LintelCreationItemResult
                    {
                        OpeningId = rawElement?.Id ?? ElementId.InvalidElementId
                    };

                    if (rawElement is null || !rawElement.IsValidObject)
                    {
                        skippedInvalidCount++;
                        itemResult.SkippedInvalid = true;
                        itemResult.Message = LintelCreatorLocalization.GetText("Raw collected element is null or invalid.");
                        summary.ItemResults.Add(itemResult);
                        continue;
                    }

                    try
                    {
                        // CreateOpeningInfo may throw. Such an exception is caught below and
                        // counted as an invalid skip instead of stopping the run.
                        OpeningInfo openingInfo = OpeningInfoBuilder.CreateOpeningInfo(doc, rawElement);
                        // The label is door, window or a generic opening, chosen only from the
                        // category in the built info.
                        itemResult.OpeningName = openingInfo.Category == BuiltInCategory.OST_Doors
                            ? LintelCreatorLocalization.DoorLower
                            : (openingInfo.Category == BuiltInCategory.OST_Windows
                                ? LintelCreatorLocalization.WindowLower
                                : LintelCreatorLocalization.GetText("Opening"));

                        // An opening the builder could not resolve (IsValid false) is skipped,
                        // with the builder's own StatusMessage as the reason.
                        if (!openingInfo.IsValid)
                        {
                            skippedInvalidCount++;
                            itemResult.SkippedInvalid = true;
                            itemResult.Message = openingInfo.StatusMessage;
                            summary.ItemResults.Add(itemResult);
                            continue;
                        }

                        itemResult.HostWallId = openingInfo.HostWallId;

                        // By default the top elevation is the opening head plus the vertical
                        // offset, both in feet. For example, a head at 7.0 ft with an offset that
                        // converts to 0.5 ft gives 7.5 ft.
                        double verticalOffsetFeet = settings.ToFeet(settings.VerticalOffsetMm);
                        double finalLintelTopElevationFeet = openingInfo.HeadElevationFeet + verticalOffsetFeet;

                        // CustomHeight measures from the opening's level instead of the head, and
                        // a missing level counts as elevation 0. With a level at 10.0 ft, a custom
                        // height of 7.0 ft and the 0.5 ft offset, the top is 17.5 ft. The vertical
                        // offset is added in both modes.
                        if (settings.Placement == LintelPlacementOption.CustomHeight)
                        {
                            double customOffsetFeet = settings.ToFeet(settings.CustomHeightMm);
                            finalLintelTopElevationFeet = (openingInfo.Level?.Elevation ?? 0.0) + customOffsetFeet + verticalOffsetFeet;
                        }

                        // The elevation serves here only to look for an existing lintel near the
                        // opening. When SkipExistingLintels is off, no search is made and every
                        // valid opening counts as created.
                        if (settings.SkipExistingLintels && OpeningLintelDetector.HasLintelNearOpening(doc, openingInfo, finalLintelTopElevationFeet))
                        {
                            skippedExistingCount++;
                            itemResult.SkippedExisting = true;
                            itemResult.Message = LintelCreatorLocalization.GetText("Skipped because an existing lintel is found nearby.");
                            summary.ItemResults.Add(itemResult);
                            continue;
                        }

                        // Counted as created although nothing is placed; no CreatedLintelId is
                        // set, which is how a dry-run item differs from a real one.
                        createdCount++;
                        itemResult.Success = true;
                        // The reported length is the opening width plus one bearing length on each
                        // side, converted back with FromFeet. A 3.0 ft opening with bearings
                        // converting to 0.5 ft gives 4.0 ft before conversion.
                        itemResult.TotalLengthMm = settings.FromFeet(openingInfo.OpeningWidthFeet + (settings.ToFeet(settings.BearingLengthMm) * 2.0));
                        itemResult.BeamTypeName = settings.SelectedBeamType;
                        summary.ItemResults.Add(itemResult);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one opening is counted as invalid and logged with its id.
                        // rawElement is non-null here because null entries left the loop earlier.
                        skippedInvalidCount++;
                        itemResult.SkippedInvalid = true;
                        itemResult.Message = ex.Message;
                        summary.Errors.Add("OpeningId=" + ElementIdConverter.ToLong(rawElement.Id) + ": " + ex.Message);
                        summary.ItemResults.Add(itemResult);
                    }
                }

                // The local counters are copied into the summary only after the loop, so the
                // report sees the final values.
                summary.TotalLintelsCreated = createdCount;
                summary.TotalSkippedExisting = skippedExistingCount;
                summary.TotalSkippedInvalid = skippedInvalidCount;
                stopwatch.Stop();
                summary.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;

                // SkippedOpeningsCount merges both kinds of skip: with 10 openings, 6 created, 1
                // existing and 3 invalid, it is 4.
                executionResult.CreatedLintelsCount = createdCount;
                executionResult.SkippedOpeningsCount = skippedExistingCount + skippedInvalidCount;
                executionResult.LogMessages.Add(LintelReportBuilder.BuildReport(summary, settings));
                return executionResult;
            }
            catch (Exception ex)
            {
                // A failure outside the per-opening handling, such as in collection or report
                // building, discards all counts and returns only the error, with its stack trace
                // in the log.
                stopwatch.Stop();
                executionResult.Success = false;
                executionResult.Errors.Add(LintelCreatorLocalization.GetText("Unhandled error: ") + ex.Message);
                executionResult.LogMessages.Add(LintelCreatorLocalization.GetText("Critical exception: ") + ex.Message + " | StackTrace: " + ex.StackTrace);
                return executionResult;
            }
        }

        /// <summary>
        /// Real run: makes the same per-opening decisions as CreateLintels, but each accepted
        /// opening gets a beam from LintelPlacer. The beam is optionally joined to its host wall
        /// and then marked, all inside one transaction that is committed once after the loop.
        /// </summary>
        public LintelExecutionResult CreateLintelsWithBeamType(Document doc, UIDocument uiDoc, LintelSettingsModel settings)
        {
            LintelExecutionResult executionResult = new LintelExecutionResult();
            Stopwatch stopwatch = Stopwatch.StartNew();

            if (doc is null)
            {
                executionResult.Success = false;
                executionResult.Errors.Add(LintelCreatorLocalization.NoActiveDocument);
                executionResult.LogMessages.Add(LintelCreatorLocalization.GetText("Execution stopped because doc is null."));
                return executionResult;
            }

            try
            {
                LintelCreationResult summary = new LintelCreationResult { TotalOpeningsFound = 0 };
                List<Element> rawOpenings = OpeningCollector.CollectOpenings(doc, uiDoc, settings);
                summary.TotalOpeningsFound = rawOpenings.Count;

                // Resolved once for the whole run. It is null when no framing type matches the
                // selected text, and it is passed to PlaceLintel unchanged.
                FamilySymbol selectedBeamSymbol = GetBeamSymbolByDisplayName(doc, settings.SelectedBeamType);

                using (Transaction transaction = new Transaction(doc, LintelCreatorLocalization.GetText("RalroLix | Create actual lintels")))
                {
                    // The WarningRemover preprocessor is attached before Start so that it covers
                    // failures raised while the lintels are created in this transaction.
                    FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(new WarningRemover());
                    transaction.SetFailureHandlingOptions(failureOptions);
                    transaction.Start();
                    // Numbers only the lintels actually created, starting at 1 on every call; it
                    // feeds the mark written by LintelMarking.
                    int lintelSequenceNumber = 1;

                    // Per-opening exceptions are caught inside the loop, so one bad opening does
                    // not stop the lintels already placed for the others from being committed.
                    foreach (Element rawElement in rawOpenings)
                    {
                        LintelCreationItemResult itemResult = new LintelCreationItemResult
                        {
                            OpeningId = rawElement?.Id ?? ElementId.InvalidElementId
                        };

                        if (rawElement is null || !rawElement.IsValidObject)
                        {
                            summary.TotalSkippedInvalid++;
                            itemResult.SkippedInvalid = true;
                            itemResult.Message = LintelCreatorLocalization.GetText("Raw collected element is null or invalid.");
                            summary.ItemResults.Add(itemResult);
                            continue;
                        }

                        try
                        {
                            OpeningInfo openingInfo = OpeningInfoBuilder.CreateOpeningInfo(doc, rawElement);
                            itemResult.OpeningName = openingInfo.Category == BuiltInCategory.OST_Doors
                                ? LintelCreatorLocalization.DoorLower
                                : (openingInfo.Category == BuiltInCategory.OST_Windows
                                    ? LintelCreatorLocalization.WindowLower
                                    : LintelCreatorLocalization.GetText("Opening"));

                            if (!openingInfo.IsValid)
                            {
                                summary.TotalSkippedInvalid++;
                                itemResult.SkippedInvalid = true;
                                itemResult.Message = openingInfo.StatusMessage;
                                summary.ItemResults.Add(itemResult);
                                continue;
                            }

                            itemResult.HostWallId = openingInfo.HostWallId;

                            double verticalOffsetFeet = settings.ToFeet(settings.VerticalOffsetMm);
                            double finalLintelTopElevationFeet = openingInfo.HeadElevationFeet + verticalOffsetFeet;

                            if (settings.Placement == LintelPlacementOption.CustomHeight)
                            {
                                double customOffsetFeet = settings.ToFeet(settings.CustomHeightMm);
                                finalLintelTopElevationFeet = (openingInfo.Level?.Elevation ?? 0.0) + customOffsetFeet + verticalOffsetFeet;
                            }

                            // As in the dry run, finalLintelTopElevationFeet serves only the
                            // existing-lintel check; PlaceLintel is not given this value.
                            if (settings.SkipExistingLintels && OpeningLintelDetector.HasLintelNearOpening(doc, openingInfo, finalLintelTopElevationFeet))
                            {
                                summary.TotalSkippedExisting++;
                                itemResult.SkippedExisting = true;
                                itemResult.Message = LintelCreatorLocalization.GetText("Skipped because an existing lintel is found nearby.");
                                summary.ItemResults.Add(itemResult);
                                continue;
                            }

                            double computedLengthFeet;
                            // PlaceLintel may return null or an invalid instance. Both are treated
                            // below as a failed placement rather than as an exception.
                            FamilyInstance createdLintel = LintelPlacer.PlaceLintel(
                                doc,
                                openingInfo,
                                selectedBeamSymbol,
                                settings,
                                out computedLengthFeet);

                            // Only a valid created instance records its id, counts as created and
                            // takes a sequence number.
                            if (createdLintel != null && createdLintel.IsValidObject)
                            {
                                itemResult.CreatedLintelId = createdLintel.Id;
                                itemResult.Success = true;
                                // The recorded length uses the same width-plus-two-bearings
                                // formula as the dry run, so both reports agree for the same
                                // opening.
                                itemResult.TotalLengthMm = settings.FromFeet(openingInfo.OpeningWidthFeet + (settings.ToFeet(settings.BearingLengthMm) * 2.0));
                                itemResult.BeamTypeName = settings.SelectedBeamType;
                                summary.TotalLintelsCreated++;

                                // Joining happens only when the setting is on and the opening info
                                // resolved a host wall.
                                if (settings.AutoJoinGeometry && openingInfo.HostWall != null)
                                {
                                    ElementJoinHelper.TryJoinElements(doc, createdLintel, openingInfo.HostWall);
                                }

                                // The post-increment hands the current number to MarkLintel and
                                // then advances it. The first created lintel gets 1 and the second
                                // gets 2, and skipped openings use up no number.
                                LintelMarking.MarkLintel(doc, createdLintel, openingInfo, lintelSequenceNumber++);
                            }
                            else
                            {
                                // A placement that returned no usable instance is counted as
                                // invalid with a fixed message, then reaches the shared Add below.
                                summary.TotalSkippedInvalid++;
                                itemResult.SkippedInvalid = true;
                                itemResult.Message = LintelCreatorLocalization.GetText("Failed to create actual lintel family instance.");
                            }

                            summary.ItemResults.Add(itemResult);
                        }
                        catch (Exception ex)
                        {
                            // Unlike the dry run, the totals here are incremented directly on the
                            // summary rather than in local counters.
                            itemResult.SkippedInvalid = true;
                            itemResult.Message = ex.Message;
                            summary.TotalSkippedInvalid++;
                            summary.Errors.Add("OpeningId=" + ElementIdConverter.ToLong(rawElement.Id) + ": " + ex.Message);
                            summary.ItemResults.Add(itemResult);
                        }
                    }

                    // Committed once for all openings. If an exception escapes to the outer catch
                    // before this point, disposing the uncommitted transaction rolls back every
                    // lintel from this run.
                    transaction.Commit();
                }

                stopwatch.Stop();
                summary.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;

                // SkippedOpeningsCount combines existing and invalid skips, as in CreateLintels.
                executionResult.CreatedLintelsCount = summary.TotalLintelsCreated;
                executionResult.SkippedOpeningsCount = summary.TotalSkippedExisting + summary.TotalSkippedInvalid;
                executionResult.LogMessages.Add(LintelReportBuilder.BuildReport(summary, settings));
                return executionResult;
            }
            catch (Exception ex)
            {
                // The returned result carries only the error; the counts gathered before the
                // failure are not copied into it.
                stopwatch.Stop();
                executionResult.Success = false;
                executionResult.Errors.Add(LintelCreatorLocalization.GetText("Actual lintel creation failed: ") + ex.Message);
                executionResult.LogMessages.Add(LintelCreatorLocalization.GetText("Critical actual lintel exception: ") + ex.Message + " | StackTrace: " + ex.StackTrace);
                return executionResult;
            }
        }

        /// <summary>
        /// Matches either the full "Family : Type" text or the bare type name, ignoring case, and
        /// returns the first framing type in collector order that fits. A bare name shared by two
        /// families may return either one. Null or blank input, or any exception, gives null.
        /// </summary>
        private FamilySymbol GetBeamSymbolByDisplayName(Document doc, string displayName)
        {
            if (doc is null || string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }

            try
            {
                return new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .FirstOrDefault(symbol =>
                    {
                        string candidate = symbol.FamilyName + " : " + symbol.Name;
                        return candidate.Equals(displayName, StringComparison.OrdinalIgnoreCase)
                               || symbol.Name.Equals(displayName, StringComparison.OrdinalIgnoreCase);
                    });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Preview for the schedule settings: counts the lintels the settings would pick up and the
        /// schedules already in the project, and estimates one row per lintel. It changes nothing
        /// in the document.
        /// </summary>
        public LintelScheduleAnalysisResult AnalyzeLintelSchedule(Document doc, UIDocument uiDoc, LintelScheduleSettingsModel settings)
        {
            LintelScheduleAnalysisResult result = new LintelScheduleAnalysisResult();

            // With no document or no settings, the result is returned empty and without any
            // warning.
            if (doc is null || settings is null)
            {
                return result;
            }

            try
            {
                List<FamilyInstance> lintels = LintelInstanceCollector.CollectLintels(doc, uiDoc, settings);
                result.TotalLintelsCount = lintels.Count;

                List<string> existingSchedules = ScheduleLookup.GetAvailableSchedules(doc);
                result.ExistingSchedulesCount = existingSchedules.Count;

                result.EstimatedRows = lintels.Count;

                // In update mode, a named schedule that does not exist only raises a warning. An
                // empty selection gives no warning here.
                if (settings.Mode == LintelScheduleMode.UpdateExistingSchedule
                    && !string.IsNullOrWhiteSpace(settings.SelectedExistingSchedule)
                    && ScheduleLookup.GetScheduleByName(doc, settings.SelectedExistingSchedule) is null)
                {
                    result.Warnings.Add(LintelCreatorLocalization.GetText("Selected schedule was not found: ") + settings.SelectedExistingSchedule + LintelCreatorLocalization.GetText("."));
                }
            }
            catch (Exception ex)
            {
                // Errors become warnings instead of failures, so counts filled in before the
                // exception still reach the caller.
                result.Warnings.Add(LintelCreatorLocalization.GetText("Analyze source warning: ") + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Collects lintels, then inside one transaction either creates a new schedule or reuses
        /// the selected one, adds fields through ScheduleFieldPopulator and commits. The schedule
        /// can optionally be opened afterwards.
        /// </summary>
        public LintelScheduleExecutionResult CreateLintelSchedule(Document doc, UIDocument uiDoc, LintelScheduleSettingsModel settings)
        {
            LintelScheduleExecutionResult result = new LintelScheduleExecutionResult();
            Stopwatch stopwatch = Stopwatch.StartNew();

            if (doc is null || settings is null)
            {
                result.Success = false;
                result.Errors.Add(LintelCreatorLocalization.GetText("Schedule execution failed because doc/settings is null."));
                return result;
            }

            try
            {
                List<FamilyInstance> lintels = LintelInstanceCollector.CollectLintels(doc, uiDoc, settings);
                result.LintelsFound = lintels.Count;
                result.LogMessages.Add(LintelCreatorLocalization.GetText("Collected lintels count: ") + lintels.Count + LintelCreatorLocalization.GetText("."));

                // Declared outside the transaction block because it is still needed after Commit
                // to open the schedule.
                ViewSchedule targetSchedule = null;

                using (Transaction transaction = new Transaction(doc, LintelCreatorLocalization.GetText("RalroLix | Create lintel schedule")))
                {
                    FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(new WarningRemover());
                    transaction.SetFailureHandlingOptions(failureOptions);
                    transaction.Start();

                    // Any mode other than CreateNewSchedule is treated as updating an existing
                    // schedule.
                    if (settings.Mode == LintelScheduleMode.CreateNewSchedule)
                    {
                        List<string> scheduleWarnings;
                        targetSchedule = LintelScheduleFactory.CreateSchedule(doc, settings, out scheduleWarnings);
                        if (scheduleWarnings != null && scheduleWarnings.Count > 0)
                        {
                            result.Warnings.AddRange(scheduleWarnings);
                        }
                    }
                    else
                    {
                        targetSchedule = ScheduleLookup.GetScheduleByName(doc, settings.SelectedExistingSchedule);
                        if (targetSchedule != null)
                        {
                            // An existing schedule is prepared before any fields are populated
                            // into it.
                            ScheduleLookup.PrepareExistingScheduleForSafeEditing(targetSchedule);
                        }
                        else
                        {
                            // A missing selected schedule does not fail the run: a new schedule is
                            // created instead, and the substitution is reported as a warning.
                            result.Warnings.Add(LintelCreatorLocalization.GetText("Selected schedule was not found. A new schedule will be created instead: ") + settings.SelectedExistingSchedule + LintelCreatorLocalization.GetText("."));
                            List<string> scheduleWarnings;
                            targetSchedule = LintelScheduleFactory.CreateSchedule(doc, settings, out scheduleWarnings);
                            if (scheduleWarnings != null && scheduleWarnings.Count > 0)
                            {
                                result.Warnings.AddRange(scheduleWarnings);
                            }
                        }
                    }

                    if (targetSchedule is null)
                    {
                        // The rollback undoes anything the factory or the preparation changed in
                        // this transaction before the failure is returned.
                        transaction.RollBack();
                        result.Success = false;
                        result.Errors.Add(LintelCreatorLocalization.GetText("Unable to resolve target schedule."));
                        return result;
                    }

                    result.ScheduleName = targetSchedule.Name;

                    List<string> appliedFields;
                    List<string> fieldWarnings;
                    // Field setup runs in the same transaction as schedule creation. If it throws,
                    // the transaction is disposed without Commit and the new schedule is undone as
                    // well.
                    int fieldsAdded = ScheduleFieldPopulator.PopulateFields(doc, targetSchedule, settings, out appliedFields, out fieldWarnings);
                    result.FieldsAdded = fieldsAdded;
                    // Both row counts are simply the number of collected lintels; neither is read
                    // back from the schedule.
                    result.RowsAdded = lintels.Count;
                    result.RowsUpdated = lintels.Count;

                    if (fieldWarnings != null && fieldWarnings.Count > 0)
                    {
                        result.Warnings.AddRange(fieldWarnings);
                    }

                    transaction.Commit();
                }

                // The view switch happens after Commit, outside the transaction. A failure to
                // switch is ignored and does not change Success.
                if (settings.OpenScheduleAfterCreation && targetSchedule != null && uiDoc != null)
                {
                    try
                    {
                        uiDoc.ActiveView = targetSchedule;
                    }
                    catch
                    {
                    }
                }

                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;
                // Success is set only after the commit and the optional view switch.
                result.Success = true;
                result.LogMessages.Add(LintelCreatorLocalization.GetText("Schedule created/updated: ") + result.ScheduleName + " | Added fields: " + result.FieldsAdded + LintelCreatorLocalization.GetText("."));
                return result;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                result.Success = false;
                result.Errors.Add(LintelCreatorLocalization.GetText("Schedule execution failed: ") + ex.Message);
                result.LogMessages.Add(LintelCreatorLocalization.GetText("Critical schedule exception: ") + ex.Message + " | StackTrace: " + ex.StackTrace);
                return result;
            }
        }
    }
}
