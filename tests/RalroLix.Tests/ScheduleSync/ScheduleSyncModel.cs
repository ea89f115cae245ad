/*
 * Builds a metric door model with a door schedule, and offers helpers that read and write .xlsx
 * packages for the schedule-sync tests. ScheduleSyncModel adds three doors, each with string,
 * length, integer and read-only parameters. It then defines a schedule grouped by level and sorted
 * by mark, with a grand total. Run passes one ExportRequest through ScheduleExportHandler against
 * a UIApplication over the model's document, and returns whatever the handler's completion
 * callback delivers. Workbook builds zip entry names and XML markup from the same Messages strings
 * that XlsxWorkbook reads, so the files it writes can be parsed by the code under test.
 */
using System.IO.Compression;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Publish.ScheduleSync.Models;
using Resources2;
using ScheduleExport;

namespace RalroLix.Tests.ScheduleSync
{
    /// <summary>A metric model with three doors on two levels and a door schedule grouped by level.</summary>
    internal sealed class ScheduleSyncModel
    {
        public Document Doc { get; } = new Document { Title = "ScheduleSyncTests.rvt" };
        public ViewSchedule Schedule { get; }
        public Element DoorA { get; }
        public Element DoorB { get; }
        public Element DoorC { get; }

        public ScheduleSyncModel()
        {
            // Created in id order C, A, B, so collector order differs from the schedule's order (level, then mark).
            DoorC = Door("D-C", "Level 1", 800, "");
            // Only DoorA has a comment. The sync-from-Excel test expects "oak" to replace "steel".
            DoorA = Door("D-A", "Level 1", 900, "steel");
            DoorB = Door("D-B", "Level 2", 1000, "");

            // The schedule covers the Doors category, so all three doors appear as rows.
            Schedule = ViewSchedule.CreateSchedule(Doc, new ElementId(BuiltInCategory.OST_Doors));
            Schedule.Name = "Door Schedule";
            var def = Schedule.Definition;
            var available = def.GetSchedulableFields();
            // Looks up a schedulable field by its display name. First throws if a door has no
            // parameter with that name.
            ScheduleField Add(string name) => def.AddField(available.First(f => f.GetName(Doc) == name));
            Add("Mark");
            var level = Add("Level");
            // Width is set to show totals, which gives the level subtotals and the grand total
            // something to sum.
            Add("Width").DisplayType = ScheduleFieldDisplayType.Totals;
            Add("Comments");
            // The rows are grouped by Level with a header row for each level, then sorted by Mark
            // (field 0). Level 1 therefore lists D-A before D-C.
            def.AddSortGroupField(new ScheduleSortGroupField(level.FieldId) { ShowHeader = true });
            def.AddSortGroupField(new ScheduleSortGroupField(def.GetField(0).FieldId));
            // The grand total row shows its title and the element count.
            def.ShowGrandTotal = true;
            def.ShowGrandTotalTitle = true;
            def.ShowGrandTotalCount = true;
        }

        /// <summary>
        /// Widths are stored in feet, as widthMm / 304.8, while ValueString keeps the millimetre
        /// text. For example, 900 gives about 2.953 ft and displays "900".
        /// </summary>
        private Element Door(string mark, string level, double widthMm, string comments)
        {
            var e = Doc.AddElement(new Element());
            e.SetCategory(BuiltInCategory.OST_Doors);
            e.AddParameter("Mark", StorageType.String, mark);
            e.AddParameter("Level", StorageType.String, level);
            e.AddParameter(new Parameter(e, new InternalDefinition("Width", BuiltInParameter.INVALID) { TypeId = SpecTypeId.Length },
                StorageType.Double, widthMm / 304.8) { ValueString = widthMm.ToString() });
            e.AddParameter("Comments", StorageType.String, comments);
            // Panels is an integer parameter, so the sync test can check integer parsing.
            e.AddParameter("Panels", StorageType.Integer, 1);
            // Area is read-only, so writes to it from a workbook are counted as skipped.
            e.AddParameter("Area", StorageType.Double, 2.0, isReadOnly: true);
            return e;
        }

        /// <summary>Runs one request through the handler as Revit would after the window raised the event.</summary>
        public ScheduleSyncResult Run(ExportRequest request)
        {
            // This stays null unless the handler calls OnCompleted.
            ScheduleSyncResult result = null;
            request.OnCompleted = r => result = r;
            var handler = new ScheduleExportHandler();
            // SetRequest must come before Execute, because the handler runs whichever request it
            // currently holds.
            handler.SetRequest(request);
            handler.Execute(new UIApplication(Doc));
            return result;
        }
    }

    /// <summary>
    /// Reads and writes workbooks in the vocabulary XlsxWorkbook itself uses for its part names and
    /// markup (the Messages members it reads with), whatever those strings hold.
    /// </summary>
    internal static class Workbook
    {
        /// <summary>
        /// Returns the text of one zip entry, or null if the entry does not exist. Each call opens
        /// the archive again.
        /// </summary>
        public static string Part(string path, string entry)
        {
            using var zip = ZipFile.OpenRead(path);
            var e = zip.GetEntry(entry);
            if (e == null) return null;
            using var reader = new StreamReader(e.Open());
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Builds the worksheet entry name for a 1-based sheet number, placing the number between
        /// two Messages pieces.
        /// </summary>
        public static string Sheet(string path, int number) => Part(path, Messages.goo() + number + Messages.gmi());

        /// <summary>Writes sheets (name, title, rows) where each row's first cell is column A.</summary>
        public static void Write(string path, params (string Name, string Title, string[][] Rows)[] sheets)
        {
            // ZipArchiveMode.Create fails on an existing file, so any earlier workbook is deleted
            // first.
            if (File.Exists(path)) File.Delete(path);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            var rels = new StringBuilder("<r>");
            var book = new StringBuilder("<r>");
            // Sheet i gets relationship id rId{i+1} and target s{i+1}.xml. The workbook entry
            // points at that id, linking each sheet name to its part.
            for (int i = 0; i < sheets.Length; i++)
            {
                rels.Append($"<{Messages.gog()} {Messages.goh()}=\"rId{i + 1}\" {Messages.goi()}=\"s{i + 1}.xml\"/>");
                book.Append($"<{Messages.gjk()} {Messages.gol()}=\"{sheets[i].Name}\" {Messages.gom()}=\"rId{i + 1}\"/>");
                var sheet = new StringBuilder("<r>");
                // The title goes alone in B1, in its own first row.
                sheet.Append($"<{Messages.gny()}>{Cell("B1", sheets[i].Title)}</{Messages.gny()}>");
                for (int r = 0; r < sheets[i].Rows.Length; r++)
                {
                    sheet.Append($"<{Messages.gny()}>");
                    for (int c = 0; c < sheets[i].Rows[r].Length; c++)
                        sheet.Append(Cell((char)('A' + c) + (r + 2).ToString(), sheets[i].Rows[r][c]));
                    sheet.Append($"</{Messages.gny()}>");
                }
                Entry(zip, Messages.goj() + $"s{i + 1}.xml", sheet.Append("</r>").ToString());
            }
            Entry(zip, Messages.gof(), rels.Append("</r>").ToString());
            Entry(zip, Messages.gok(), book.Append("</r>").ToString());
        }

        private static string Cell(string reference, string text) =>
            $"<{Messages.gnz()} {Messages.goa()}=\"{reference}\"><{Messages.gop()}>{System.Security.SecurityElement.Escape(text)}</{Messages.gop()}></{Messages.gnz()}>";

        private static void Entry(ZipArchive zip, string name, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
    }
}
