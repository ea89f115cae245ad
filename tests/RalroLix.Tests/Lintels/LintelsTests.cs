/*
 * Runs lintel creation and the lintel schedule end to end, on a fresh LintelModel in each test.
 * Run executes the handler synchronously and captures its result through the callback. The first
 * two tests check counts, line geometry, marks, comments and wall joins. The third creates a
 * schedule through LintelsCreator and then updates it, checking fields, sort order and body rows
 * after each step.
 */
using App.FamilyAnalysis;
using App.Health.Rules;
using Autodesk.Revit.DB;
using RalroLix.Lintels.Models;
using Resources2;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Lintels
{
    /// <summary>
    /// Lintel creation as the lintels window queues it (LintelEventHandler, no licence check on
    /// this path), and the schedule runs through LintelsCreator as the schedule panel's service.
    /// </summary>
    public class LintelsTests
    {
        /// <summary>
        /// Feet per millimetre, the same value the model uses.
        /// </summary>
        private const double Mm = LintelModel.Mm;

        private static LintelExecutionResult Run(LintelModel m, LintelSettingsModel settings, LintelAction action)
        {
            // This stays null unless the handler calls OnCreationResult during Execute, so a null
            // result means the callback never fired.
            LintelExecutionResult result = null;
            var handler = new LintelEventHandler { CurrentAction = action, CreationSettings = settings, OnCreationResult = r => result = r };
            handler.Execute(m.UiApp);
            return result;
        }

        /// <summary>
        /// Checks that the lintel's line is centred on centreX with the given length, lies on the
        /// wall axis at y 0 and is level at height z. All values are in feet, compared to six
        /// decimals.
        /// </summary>
        private static void AssertLine(FamilyInstance beam, double centreX, double z, double length)
        {
            Curve c = ((LocationCurve)beam.Location).Curve;
            Assert.Equal(centreX - length / 2, c.GetEndPoint(0).X, 6);
            Assert.Equal(centreX + length / 2, c.GetEndPoint(1).X, 6);
            Assert.Equal(0, c.GetEndPoint(0).Y, 6);
            Assert.Equal(z, c.GetEndPoint(0).Z, 6);
            Assert.Equal(z, c.GetEndPoint(1).Z, 6);
        }

        [Fact]
        public void CreatesALintelOverEachWallOpeningAndSkipsOpeningsThatHaveOne()
        {
            var m = new LintelModel();

            // AnalyzeLintels only previews: it reports the same counts that creation does but adds
            // no instances.
            LintelExecutionResult preview = Run(m, LintelModel.Settings(), LintelAction.AnalyzeLintels);
            Assert.True(preview.Success);
            // Two openings qualify, the door and the wall opening; the window is skipped because
            // the existing beam already spans it.
            Assert.Equal(2, preview.CreatedLintelsCount);
            Assert.Equal(1, preview.SkippedOpeningsCount);
            Assert.Empty(m.Lintels());

            LintelExecutionResult result = Run(m, LintelModel.Settings(), LintelAction.CreateLintels);
            Assert.True(result.Success);
            Assert.Equal(2, result.CreatedLintelsCount);
            Assert.Equal(1, result.SkippedOpeningsCount);

            List<FamilyInstance> lintels = m.Lintels();
            Assert.Equal(2, lintels.Count);
            // Creating lintels activates the lintel type, which started inactive.
            Assert.True(m.LintelSymbol.IsActive);
            // Bearings add 200 mm at each end of the opening width: 2 * 200 / 304.8 ≈ 1.312 ft.
            double bearings = 2 * 200 * Mm;
            // The door is 3 ft wide, centred at x 5, with its top at the 7 ft head plus 100 mm. So
            // the lintel is ≈ 4.312 ft long at z ≈ 7.328 ft.
            AssertLine(lintels[0], 5, 7 + 100 * Mm, 3 + bearings);
            // The wall opening is 2 ft wide, centred at x 21, with a 6 ft head. So the lintel is ≈
            // 3.312 ft long at z ≈ 6.328 ft.
            AssertLine(lintels[1], 21, 6 + 100 * Mm, 2 + bearings);
            // Marks are numbered in sequence with three digits, in the order the collector returns
            // the lintels.
            Assert.Equal(new[] { "RXL-001", "RXL-002" }, lintels.Select(l => l.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString()));
            string comment = lintels[0].get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString();
            Assert.StartsWith(LintelMarking.MarkerTag, comment);
            // The comment links the lintel back to its opening and its host wall by id.
            Assert.Contains("OpeningId=" + m.Door.Id.Value + " | HostWallId=" + m.Wall.Id.Value, comment);
            // Every lintel is joined to the host wall. The detector recognises the created lintels
            // but not the plain steel beam.
            Assert.All(lintels, l => Assert.True(JoinGeometryUtils.AreElementsJoined(m.Doc, l, m.Wall)));
            Assert.All(lintels, l => Assert.True(OpeningDetector.IsLintelElement(l)));
            Assert.False(OpeningDetector.IsLintelElement(m.ExistingBeam));

            // The report: the curtain-wall door is not collected; one line per opening.
            string report = Assert.Single(result.LogMessages);
            // Three openings are found: the door, the window and the wall opening.
            Assert.Contains(Messages.LintelOpeningsFoundLabel() + "3", report);
            Assert.Contains(Messages.LintelCreatedPrefix() + m.Door.Id.Value + Messages.NameSeparator() + "door", report);
            Assert.Contains(Messages.LintelSkippedPrefix() + m.Window.Id.Value + Messages.NameSeparator() + "window", report);
        }

        [Fact]
        public void CustomHeightPlacesTopsAboveTheLevelAndExistingFramingIsIgnoredWhenNotSkipping()
        {
            var m = new LintelModel();
            LintelSettingsModel settings = LintelModel.Settings();
            // Custom height ignores head heights: the top goes 2400 mm above the level, 2400 /
            // 304.8 ≈ 7.874 ft, and no vertical offset is added.
            settings.Placement = LintelPlacementOption.CustomHeight;
            settings.CustomHeightMm = 2400;
            settings.VerticalOffsetMm = 0;
            // Not skipping existing lintels lets the window through despite the beam. Excluding
            // doors and wall openings leaves the window as the only candidate.
            settings.SkipExistingLintels = false;
            settings.IncludeDoors = false;
            settings.IncludeWallOpenings = false;

            LintelExecutionResult result = Run(m, settings, LintelAction.CreateLintels);

            Assert.Equal(1, result.CreatedLintelsCount);
            Assert.Equal(0, result.SkippedOpeningsCount);
            // The window is centred at x 12, and its 4 ft width plus 1.312 ft of bearings gives ≈
            // 5.312 ft.
            AssertLine(Assert.Single(m.Lintels()), 12, 2400 * Mm, 4 + 2 * 200 * Mm);
        }

        [Fact]
        public void CreatesANewScheduleWithTheChosenFieldsAndSortThenUpdatesIt()
        {
            var m = new LintelModel();
            // Lintels must exist before the schedule is built. The doors schedule is an unrelated
            // existing schedule, and it is checked below to be left unchanged.
            Run(m, LintelModel.Settings(), LintelAction.CreateLintels);
            ViewSchedule doors = ViewSchedule.CreateSchedule(m.Doc, new ElementId(BuiltInCategory.OST_Doors));
            doors.Name = "Doors";
            var service = new LintelsCreator();
            var fields = new List<ScheduleFieldItem>
            {
                new ScheduleFieldItem("Mark", "Mark", "Mark"),
                new ScheduleFieldItem("Beam Type", "Type", "Beam Type"),
                new ScheduleFieldItem("Level", "Reference Level", "Level"),
                new ScheduleFieldItem("Total Length", "Cut Length", "Total Length"),
                new ScheduleFieldItem("Count", "Count", "Count"),
                new ScheduleFieldItem("Comments", "Comments", "Comments")
            };
            // Create-new mode names the doors schedule as the existing one, but its filters and
            // fields stay empty afterwards. ThenByField "None" leaves a single sort level.
            var settings = new LintelScheduleSettingsModel
            {
                Mode = LintelScheduleMode.CreateNew,
                NewScheduleName = "Lintels",
                SelectedExistingSchedule = "Doors",
                SelectedFields = fields,
                SortByField = "Mark",
                SortByOrder = LintelSortOrder.Descending,
                ThenByField = "None",
                OnlyRalroLixLintels = true,
                IgnoreDeletedHosts = true,
                ItemizeEveryInstance = true,
                AutoColumnWidth = true,
                ShowTotals = true,
                GrandTotals = true,
                OpenScheduleAfterCreation = true
            };

            LintelScheduleAnalysisResult analysis = service.AnalyzeLintelSchedule(m.Doc, m.UiDoc, settings);
            // Two lintels are found; the one schedule that exists beforehand is the doors
            // schedule.
            Assert.Equal(2, analysis.TotalLintelsCount);
            Assert.Equal(1, analysis.ExistingSchedulesCount);

            LintelScheduleExecutionResult created = service.CreateLintelSchedule(m.Doc, m.UiDoc, settings);
            Assert.True(created.Success);
            Assert.Equal("Lintels", created.ScheduleName);
            Assert.Equal(2, created.LintelsFound);
            // Six fields are requested but only four are added; Beam Type and Total Length produce
            // warnings instead of columns.
            Assert.Equal(4, created.FieldsAdded);
            Assert.Contains(created.Warnings, w => w.Contains("Beam Type"));
            Assert.Contains(created.Warnings, w => w.Contains("Total Length"));
            // OpenScheduleAfterCreation makes the new schedule the active view.
            var schedule = Assert.IsType<ViewSchedule>(m.Doc.ActiveView);
            Assert.Equal("Lintels", schedule.Name);
            Assert.Empty(doors.Definition.GetFilters());
            Assert.Equal(0, doors.Definition.GetFieldCount());
            Assert.Equal(1, schedule.Definition.GetSortGroupFieldCount());
            Assert.Equal(ScheduleSortOrder.Descending, schedule.Definition.GetSortGroupField(0).SortOrder);
            Assert.True(schedule.Definition.ShowGrandTotal);
            // Row 0 of the body holds the column headers, so sorting descending by Mark puts
            // RXL-002 on row 1 and RXL-001 on row 2.
            TableSectionData body = schedule.GetTableData().GetSectionData(SectionType.Body);
            Assert.Equal(new[] { "Mark", "Level", "Count", "Comments" }, Enumerable.Range(0, 4).Select(c => body.GetCellText(0, c)));
            Assert.Equal("RXL-002", body.GetCellText(1, 0));
            Assert.Equal("RXL-001", body.GetCellText(2, 0));

            settings.Mode = LintelScheduleMode.UpdateExisting;
            settings.SelectedExistingSchedule = "Missing";
            // In update mode, naming a schedule that does not exist gives exactly one analysis
            // warning.
            Assert.Single(service.AnalyzeLintelSchedule(m.Doc, m.UiDoc, settings).Warnings);

            settings.SelectedExistingSchedule = "Lintels";
            // Updating with only Mark and Comments replaces the field list, leaving two fields,
            // and the sort changes to ascending.
            settings.SelectedFields = new List<ScheduleFieldItem> { fields[0], fields[5] };
            settings.SortByOrder = LintelSortOrder.Ascending;
            LintelScheduleExecutionResult updated = service.CreateLintelSchedule(m.Doc, m.UiDoc, settings);

            Assert.True(updated.Success);
            Assert.Equal(2, updated.FieldsAdded);
            // There are still only two schedules, so the update changed the existing schedule
            // instead of adding a new one.
            Assert.Equal(new[] { "Doors", "Lintels" }, ScheduleLookup.GetAvailableSchedules(m.Doc));
            Assert.Equal(2, schedule.Definition.GetFieldCount());
            Assert.Equal(ScheduleSortOrder.Ascending, Assert.Single(Enumerable.Range(0, schedule.Definition.GetSortGroupFieldCount())
                .Select(i => schedule.Definition.GetSortGroupField(i))).SortOrder);
            body = schedule.GetTableData().GetSectionData(SectionType.Body);
            // In ascending order, RXL-002 ends up on the last body row.
            Assert.Equal("RXL-002", body.GetCellText(body.NumberOfRows - 1, 0));
            Assert.Contains("Lintels", ScheduleResultFormatter.BuildSummary(updated));
        }
    }
}
