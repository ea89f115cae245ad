/*
 * Drives schedule sync end to end through ScheduleExportHandler on the door model. It covers
 * listing schedules, exporting combined and separate workbooks, writing structured total rows,
 * syncing a schedule into an existing workbook, and reading edited cells back into parameters. It
 * also covers saving presets and settings. Each test instance gets its own temporary directory,
 * which is deleted on Dispose. Presets and settings use static paths that are pointed into that
 * directory. Workbook contents are checked as raw XML, using the same Messages fragments the
 * writer uses.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Publish.ScheduleSync.Models;
using Resources2;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.ScheduleSync
{
    // One class, so the tests that share the exporter's path cache file run one after another.
    public class ScheduleSyncTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "RalroLixScheduleSync_" + Guid.NewGuid().ToString("N"));

        public ScheduleSyncTests() => Directory.CreateDirectory(_dir);
        /// <summary>
        /// Cleanup errors are ignored so that an undeletable folder does not fail a test that
        /// passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        [Fact]
        public void RefreshListsSchedulesAndReportsFailureWithoutDocument()
        {
            var m = new ScheduleSyncModel();
            // The template and the internal keynote schedule are left out of the refreshed list.
            // The wall schedule is kept.
            var template = ViewSchedule.CreateSchedule(m.Doc, new ElementId(BuiltInCategory.OST_Doors));
            template.IsTemplate = true;
            var keynotes = ViewSchedule.CreateSchedule(m.Doc, new ElementId(BuiltInCategory.OST_Doors));
            keynotes.IsInternalKeynoteSchedule = true;
            var walls = ViewSchedule.CreateSchedule(m.Doc, new ElementId(BuiltInCategory.OST_Walls));
            walls.Name = "A Wall Schedule";

            var result = m.Run(new ExportRequest { Action = ExportAction.RefreshSchedules });

            Assert.True(result.Success);
            // Names are listed in alphabetical order, so "A Wall Schedule" comes before "Door
            // Schedule".
            Assert.Equal(new[] { "A Wall Schedule", "Door Schedule" }, result.FreshSchedules.Select(s => s.Name));
            var doors = result.FreshSchedules[1];
            Assert.Equal(m.Schedule.Id.Value, doors.ScheduleId);
            Assert.Equal("Doors", doors.Category);
            // There are four columns, one for each field added in ScheduleSyncModel.
            Assert.Equal((4, 4), (doors.RowCount, doors.ColumnCount));

            ScheduleSyncResult failed = null;
            var handler = new ScheduleExportHandler();
            handler.SetRequest(new ExportRequest { Action = ExportAction.RefreshSchedules, OnCompleted = r => failed = r });
            // An application with no open document makes the refresh report failure instead of
            // throwing.
            handler.Execute(new UIApplication(new Autodesk.Revit.ApplicationServices.Application()));
            Assert.False(failed.Success);
        }

        [Fact]
        public void ExportWritesCombinedAndSeparateWorkbooksLaidOutByRowKind()
        {
            var m = new ScheduleSyncModel();
            var items = ScheduleExporter.GetScheduleItems(m.Doc);
            // The header colour is given in lowercase with '#'. The styles part is expected to
            // hold it as uppercase hex without '#'.
            var preset = new ExcelStylingPreset { Name = "Test", HeaderBgHex = "#ab12cd" };

            var combined = m.Run(new ExportRequest
            {
                Action = ExportAction.Export, TargetSchedules = items, OutputDirectory = _dir,
                CustomFileName = "Doors", CombinedWorkbook = true, Preset = preset
            });

            string path = Path.Combine(_dir, "Doors.xlsx");
            Assert.True(combined.Success, combined.Message);
            Assert.Equal(path, combined.OutputFilePath);
            // The combined file is named after CustomFileName with the .xlsx extension added.
            Assert.Contains("AB12CD", Workbook.Part(path, Messages.grw()));
            string sheet = Workbook.Sheet(path, 1);
            // Title row 1, headings row 2, then: Level 1 heading, D-A, D-C, Level 2 heading, D-B, grand total.
            Assert.Contains(Messages.gux() + 3 + Messages.gva(), sheet);
            Assert.Contains(Messages.gux() + 6 + Messages.gva(), sheet);
            Assert.Contains(Messages.gux() + 8 + Messages.gvd() + 5 + Messages.gve(), sheet);
            // Each data row carries the id of its own element, whatever the collector's order.
            Assert.Contains(Messages.guq() + XlsxWorkbook.ColumnLetters(1) + 4 + Messages.gvq() + m.DoorA.Id.Value + Messages.gvn(), sheet);
            Assert.Contains(Messages.guq() + XlsxWorkbook.ColumnLetters(1) + 5 + Messages.gvq() + m.DoorC.Id.Value + Messages.gvn(), sheet);
            Assert.Contains(Messages.guq() + XlsxWorkbook.ColumnLetters(1) + 7 + Messages.gvq() + m.DoorB.Id.Value + Messages.gvn(), sheet);
            // After the export, the schedule is reported as linked to its file.
            Assert.Equal("Linked", ScheduleExporter.GetScheduleItems(m.Doc).Single().SyncStatus);

            var separate = m.Run(new ExportRequest
            {
                Action = ExportAction.Export, TargetSchedules = items, OutputDirectory = _dir, CombinedWorkbook = false, Preset = preset
            });
            Assert.True(separate.Success, separate.Message);
            // The handler writes the file path back onto the same item object passed in the
            // request.
            Assert.Equal(Path.Combine(_dir, "Door Schedule.xlsx"), items[0].LinkedFilePath);
            Assert.NotNull(Workbook.Sheet(items[0].LinkedFilePath, 1));
        }

        [Fact]
        public void WorkbookWritesSubtotalAndGrandTotalRowsWithTheirFormulas()
        {
            // Headers take row 2 under the title row, so the structured rows fill rows 3 to 6:
            // group title, data, subtotal, grand total.
            var sheet = new SheetData { SheetName = "S", Title = "T", Headers = { "Unique ID", "Mark", "Width" } };
            sheet.StructuredRows.Add(new TableRow { RowType = SheetRowKind.MainTitle, GroupTitle = "Level 1", Values = { "", "Level 1", "" } });
            sheet.StructuredRows.Add(new TableRow { RowType = SheetRowKind.Normal, Values = { "7", "D-A", "900" } });
            var sub = new TableRow { RowType = SheetRowKind.Subtotal, GroupTitle = "Level 1 total", Values = { "", "Level 1 total", "900" } };
            // C4 is the width cell of the single data row on row 4, so the subtotal sums just that
            // cell.
            sub.Formulas[2] = "=SUM(C4:C4)";
            var grand = new TableRow { RowType = SheetRowKind.Summary, GroupTitle = "Grand total", Values = { "", "Grand total", "900" } };
            // The grand-total range C4:C5 covers the data row and the subtotal row.
            grand.Formulas[2] = "=SUM(C4:C5)";
            sheet.StructuredRows.Add(sub);
            sheet.StructuredRows.Add(grand);
            string path = Path.Combine(_dir, "kinds.xlsx");

            XlsxWorkbook.SaveWorkbook(path, new List<SheetData> { sheet }, null);

            string xml = Workbook.Sheet(path, 1);
            Assert.Contains(Messages.gux() + 3 + Messages.gva(), xml);
            // The total rows' styles are among the cell styles the workbook writes.
            Assert.Contains(Messages.gtb() + 16 + Messages.gka(), Workbook.Part(path, Messages.grw()));
            Assert.Contains(Messages.gux() + 5 + Messages.gvd() + 7 + Messages.gve(), xml);
            Assert.Contains(Messages.gux() + 6 + Messages.gvd() + 5 + Messages.gve(), xml);
            // The formulas are written as given, not recomputed.
            Assert.Contains("=SUM(C4:C4)", xml);
            Assert.Contains("=SUM(C4:C5)", xml);
        }

        [Fact]
        public void SyncToExcelReplacesTheScheduleSheetAndKeepsTheOthers()
        {
            var m = new ScheduleSyncModel();
            string path = Path.Combine(_dir, "linked.xlsx");
            // The first column of each sheet holds the same Messages header the exporter writes
            // for element ids. The Notes sheet has no schedule behind it.
            Workbook.Write(path,
                ("Door Schedule", "Door Schedule", new[] { new[] { Messages.goc(), "Mark" }, new[] { "1", "OLD" } }),
                ("Notes", "Notes", new[] { new[] { Messages.goc(), "Note" }, new[] { "", "keep me" } }));
            // The item is linked by schedule id and by a name that matches the sheet name "Door
            // Schedule".
            var item = new ScheduleItemModel { ScheduleId = m.Schedule.Id.Value, Name = "Door Schedule", LinkedFilePath = path };

            var result = m.Run(new ExportRequest { Action = ExportAction.SyncToExcel, TargetSchedules = new List<ScheduleItemModel> { item } });

            Assert.Equal(1, result.ExportedSchedulesCount);
            string book = Workbook.Part(path, Messages.gok());
            // The schedule sheet keeps its place before Notes in the workbook part.
            Assert.True(book.IndexOf("Door Schedule") >= 0 && book.IndexOf("Door Schedule") < book.IndexOf("Notes"));
            Assert.Contains("D-B", Workbook.Sheet(path, 1));
            // The old rows are replaced in full, not merged with the new data.
            Assert.DoesNotContain("OLD", Workbook.Sheet(path, 1));
            Assert.Contains("keep me", Workbook.Sheet(path, 2));
        }

        [Fact]
        public void SyncFromExcelWritesEditedCellsInModelUnitsAndCountsReadOnlyOnes()
        {
            var m = new ScheduleSyncModel();
            string path = Path.Combine(_dir, "edited.xlsx");
            // Cells are matched to elements by the id in the first column. The group title row has
            // an empty id.
            string a = m.DoorA.Id.Value.ToString(), c = m.DoorC.Id.Value.ToString();
            Workbook.Write(path, ("Door Schedule", "Door Schedule", new[]
            {
                new[] { Messages.goc(), "Mark", "Width (mm)", "Comments", "Panels", "Area" },
                new[] { "", "Level 1", "", "", "", "" },
                new[] { a, "D-A", "1200", "oak", "2", "9" },
                new[] { c, "D-C", "800", "", "1", "2" },
            }));
            var item = new ScheduleItemModel { ScheduleId = m.Schedule.Id.Value, Name = "Door Schedule", LinkedFilePath = path };

            var result = m.Run(new ExportRequest { Action = ExportAction.SyncFromExcel, TargetSchedules = new List<ScheduleItemModel> { item } });

            // Three edits are expected: DoorA's width, comments and panels. Its mark is unchanged.
            Assert.Equal(3, result.UpdatedElementsCount);
            // Both Area cells count, DoorA's changed 9 and DoorC's unchanged 2.
            Assert.Equal(2, result.ReadOnlySkippedCount);
            // The "Width (mm)" value 1200 is stored as 1200 / 304.8, about 3.937 ft.
            Assert.Equal(1200 / 304.8, m.DoorA.LookupParameter("Width").AsDouble(), 9);
            Assert.Equal("oak", m.DoorA.LookupParameter("Comments").AsString());
            Assert.Equal(2, m.DoorA.LookupParameter("Panels").AsInteger());
            // The read-only Area keeps its model value of 2.0.
            Assert.Equal(2.0, m.DoorA.LookupParameter("Area").AsDouble());
            Assert.Equal(800 / 304.8, m.DoorC.LookupParameter("Width").AsDouble(), 9);
        }

        [Fact]
        public void PresetsAndSettingsAreSavedAndLoaded()
        {
            // Both paths are static, so they are pointed at this test's folder before any load or
            // save.
            ExcelStylingPreset.UserPresetsPath = Path.Combine(_dir, "presets.json");
            ScheduleExportSettings.SettingsPath = Path.Combine(_dir, "settings.json");

            var presets = ExcelStylingPreset.GetDefaultPresets().ToList();
            Assert.Contains(presets, p => p.Name == "RalroLix Teal");
            Assert.True(presets.Last().IsCustom);
            // Built-in name matching ignores case.
            Assert.True(ExcelStylingPreset.IsBuiltInName("ralrolix teal"));

            // "Mine" is inserted before the last preset, which is the custom entry.
            presets.Insert(presets.Count - 1, new ExcelStylingPreset { Name = "Mine", HeaderBgHex = "#010203" });
            ExcelStylingPreset.SaveUserPresets(presets);
            var reloaded = ExcelStylingPreset.GetDefaultPresets().ToList();
            // Reloading returns the saved presets in the same order.
            Assert.Equal(presets.Select(p => p.Name), reloaded.Select(p => p.Name));
            Assert.Equal("#010203", reloaded.Single(p => p.Name == "Mine").HeaderBgHex);

            ExcelStylingPreset.SaveUserPresets(reloaded.Where(p => p.Name != "Mine").ToList());
            // Saving a list without "Mine" removes it from storage.
            Assert.DoesNotContain(ExcelStylingPreset.GetDefaultPresets(), p => p.Name == "Mine");

            new ScheduleExportSettings { TableAlignment = ExcelTableAlignment.Right, ZebraStriping = false, SelectedPresetName = "Mine" }.Save();
            var settings = ScheduleExportSettings.Load();
            Assert.Equal((ExcelTableAlignment.Right, false, "Mine"), (settings.TableAlignment, settings.ZebraStriping, settings.SelectedPresetName));
            // Invalid JSON makes Load fall back to defaults, with the table centred.
            File.WriteAllText(ScheduleExportSettings.SettingsPath, "{ not json");
            Assert.Equal(ExcelTableAlignment.Center, ScheduleExportSettings.Load().TableAlignment);
        }
    }
}
