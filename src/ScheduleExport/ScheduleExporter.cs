/*
 * Builds spreadsheet workbooks from a model's schedule views, refreshes workbooks that were
 * written earlier, and pushes edited cell values back into element parameters. Each schedule
 * becomes a SheetData. The schedule's own tab-delimited export is parsed into title, headers,
 * group rows, subtotal and total rows with SUBTOTAL formulas, and data rows. Each data row carries an
 * element id in a hidden first column, and SyncParameters reads that column later to find the
 * element. If the export path fails, the schedule's body table is read cell by cell instead.
 * Exported workbook paths are kept per project in a JSON file, so the listing and sync methods can
 * find them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Publish.ScheduleSync.Models;
using Resources2;
using Newtonsoft.Json;

namespace ScheduleExport
{
    /// <summary>
    /// All members are static and hold no state between calls apart from the JSON path file on
    /// disk.
    /// </summary>
    public static class ScheduleExporter
    {
        /// <summary>
        /// One JSON file in the user's roaming application data folder holds the paths for every
        /// project. The outer key is the document title and the inner key is the schedule id as
        /// text.
        /// </summary>
        private static readonly string PathsCachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalroLix",
            "SheetsSync_Paths.json");

        /// <summary>
        /// Lists the schedules a user can pick from, each with its size and any remembered workbook
        /// path. The results feed ExportSchedules, SyncLinkedFiles and SyncParameters.
        /// </summary>
        public static List<ScheduleItemModel> GetScheduleItems(Document doc)
        {
            var list = new List<ScheduleItemModel>();
            // A null document gives an empty list, not an exception.
            if (doc == null) return list;

            var pathCache = GetProjectLinkedPaths(doc);
            // Templates, title-block revision schedules and keynote legend schedules are left out,
            // and the rest are sorted by name.
            var schedules = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule && !v.IsInternalKeynoteSchedule)
                .OrderBy(v => v.Name);

            foreach (var sched in schedules)
            {
                var tableData = sched.GetTableData();
                var bodySection = tableData?.GetSectionData(SectionType.Body);
                // Counts come from the body section as reported, the same section whose row 0 the
                // fallback parser reads as headers. A schedule without table data reports 0 by 0.
                int rows = bodySection?.NumberOfRows ?? 0;
                int cols = bodySection?.NumberOfColumns ?? 0;

                string catName = "Uncategorized";
                // Schedules with no category, or whose category lookup throws, stay under
                // "Uncategorized".
                if (sched.Definition.CategoryId != null && sched.Definition.CategoryId != ElementId.InvalidElementId)
                {
                    try
                    {
                        var cat = Category.GetCategory(doc, sched.Definition.CategoryId);
                        if (cat != null) catName = cat.Name;
                    }
                    catch { }
                }

                string lPath = null;
                // TryGetValue leaves lPath null when the schedule was never exported.
                pathCache.TryGetValue(sched.Id.Value.ToString(), out lPath);
                // A remembered path counts only if the file is still on disk. Otherwise the item
                // shows an empty path and "Never Exported", although the stale entry stays in the
                // JSON file.
                bool exists = !string.IsNullOrEmpty(lPath) && File.Exists(lPath);

                list.Add(new ScheduleItemModel
                {
                    ScheduleId = sched.Id.Value,
                    Name = sched.Name,
                    Category = catName,
                    RowCount = rows,
                    ColumnCount = cols,
                    LinkedFilePath = exists ? lPath : "",
                    SyncStatus = exists ? "Linked" : "Never Exported",
                    IsSelected = false
                });
            }
            return list;
        }

        /// <summary>
        /// Writes the selected schedules either into one combined workbook or one workbook per
        /// schedule. It records each written path on the item model and in the project's path
        /// cache. The styling and hiding flags are passed through unchanged to
        /// XlsxWorkbook.SaveWorkbook.
        /// </summary>
        public static ScheduleSyncResult ExportSchedules(Document doc, List<ScheduleItemModel> selectedSchedules, 
                                                       string outputFolder, string combinedFileName, bool combineIntoOneFile,
                                                       ExcelStylingPreset preset,
                                                       bool hideColumnA = true, bool hideRow1 = true, bool hideRow2 = true, bool useRtl = true,
                                                       ExcelTableAlignment alignment = ExcelTableAlignment.Auto)
        {
            var result = new ScheduleSyncResult();
            if (doc == null || selectedSchedules == null || selectedSchedules.Count == 0)
            {
                result.Success = false;
                result.Message = "No schedules selected.";
                return result;
            }

            // A blank folder falls back to a fixed subfolder on the desktop, which is created if
            // missing.
            if (string.IsNullOrWhiteSpace(outputFolder))
            {
                outputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "RalroLix_Sheets_Sync");
            }
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            // The cache is loaded before writing, so the save at the end keeps entries for
            // schedules not exported in this run.
            var pathCache = GetProjectLinkedPaths(doc);

            try
            {
                if (combineIntoOneFile)
                {
                    // A default name is built from the document title. For example, a title
                    // "Tower.rvt" gives "Tower_Schedules.xlsx". A supplied name without ".xlsx"
                    // gets the extension added.
                    string fileName = string.IsNullOrWhiteSpace(combinedFileName) 
                        ? $"{Path.GetFileNameWithoutExtension(doc.Title)}_Schedules.xlsx" 
                        : combinedFileName;
                    if (!fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) fileName += ".xlsx";
                    string fullPath = Path.Combine(outputFolder, fileName);

                    var sheetsData = new List<SheetData>();
                    foreach (var itemModel in selectedSchedules)
                    {
                        // Items whose id no longer resolves to a schedule are skipped silently and
                        // are not counted.
                        ViewSchedule sched = doc.GetElement(new ElementId(itemModel.ScheduleId)) as ViewSchedule;
                        if (sched != null)
                        {
                            sheetsData.Add(GetSheetData(doc, sched));
                            itemModel.LinkedFilePath = fullPath;
                            itemModel.LastSyncTime = DateTime.Now;
                            // Every schedule in the combined workbook maps to the same file.
                            // SyncLinkedFiles then finds its own sheet in that file by sheet name.
                            pathCache[itemModel.ScheduleId.ToString()] = fullPath;
                        }
                    }
                    // The combined workbook is written once, after all sheets are built.
                    XlsxWorkbook.SaveWorkbook(fullPath, sheetsData, preset, hideColumnA, hideRow1, hideRow2, useRtl, alignment);
                    result.Success = true;
                    result.ExportedSchedulesCount = sheetsData.Count;
                    result.OutputFilePath = fullPath;
                    result.Message = $"Successfully exported {sheetsData.Count} schedules into {Path.GetFileName(fullPath)}";
                }
                else
                {
                    int count = 0;
                    foreach (var itemModel in selectedSchedules)
                    {
                        ViewSchedule sched = doc.GetElement(new ElementId(itemModel.ScheduleId)) as ViewSchedule;
                        if (sched != null)
                        {
                            // The file name comes from the schedule name with invalid file-name
                            // characters replaced, so two schedules whose names clean to the same
                            // text write to the same file.
                            string safeName = SanitizeFileName(sched.Name) + ".xlsx";
                            string fullPath = Path.Combine(outputFolder, safeName);
                            var sheetData = GetSheetData(doc, sched);
                            XlsxWorkbook.SaveWorkbook(fullPath, new List<SheetData> { sheetData }, preset, hideColumnA, hideRow1, hideRow2, useRtl, alignment);
                            
                            itemModel.LinkedFilePath = fullPath;
                            itemModel.LastSyncTime = DateTime.Now;
                            pathCache[itemModel.ScheduleId.ToString()] = fullPath;
                            count++;
                        }
                    }
                    result.Success = true;
                    result.ExportedSchedulesCount = count;
                    result.OutputFilePath = outputFolder;
                    result.Message = $"Successfully exported {count} standalone schedule files to {outputFolder}";
                }

                // The cache is written only when every workbook write succeeded. An exception
                // jumps to the catch, and the files and item models updated before it keep their
                // new values.
                SaveProjectLinkedPaths(doc, pathCache);
            }
            catch (Exception ex)
            {
                // Failures are reported through the result message rather than thrown.
                result.Success = false;
                result.Message = "Error exporting schedules: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Rebuilds each selected schedule's sheet from the current model and writes it into the
        /// workbook already linked to that schedule. Other sheets in that workbook are kept as
        /// loaded.
        /// </summary>
        public static ScheduleSyncResult SyncLinkedFiles(Document doc, List<ScheduleItemModel> selectedSchedules,
                                                                ExcelStylingPreset preset,
                                                                bool hideColumnA = true, bool hideRow1 = true, bool hideRow2 = true, bool useRtl = true,
                                                                ExcelTableAlignment alignment = ExcelTableAlignment.Auto)
        {
            var result = new ScheduleSyncResult();
            if (doc == null || selectedSchedules == null || selectedSchedules.Count == 0)
            {
                result.Success = false;
                result.Message = "No schedules selected.";
                return result;
            }

            int updated = 0;
            var details = new List<string>();

            foreach (var itemModel in selectedSchedules)
            {
                // An item without an existing linked file is noted in the details and skipped.
                // This method never creates new files.
                if (string.IsNullOrEmpty(itemModel.LinkedFilePath) || !File.Exists(itemModel.LinkedFilePath))
                {
                    details.Add($"Skipped '{itemModel.Name}': No linked file.");
                    continue;
                }

                try
                {
                    ViewSchedule sched = doc.GetElement(new ElementId(itemModel.ScheduleId)) as ViewSchedule;
                    if (sched != null)
                    {
                        var newData = GetSheetData(doc, sched);
                        // The whole workbook is loaded so that sheets belonging to other schedules
                        // in a combined file survive the rewrite.
                        var existingSheets = XlsxWorkbook.LoadWorkbook(itemModel.LinkedFilePath);
                        int existingIdx = existingSheets.FindIndex(s => 
                            s.SheetName.Equals(newData.SheetName, StringComparison.OrdinalIgnoreCase));
                        
                        // A sheet with the same sanitized name, compared case-insensitively, is
                        // replaced in place. Otherwise the new sheet is appended at the end.
                        if (existingIdx >= 0)
                            existingSheets[existingIdx] = newData;
                        else
                            existingSheets.Add(newData);
                            
                        // All sheets, old and new, are re-saved with the styling given to this
                        // call.
                        XlsxWorkbook.SaveWorkbook(itemModel.LinkedFilePath, existingSheets, preset, hideColumnA, hideRow1, hideRow2, useRtl, alignment);
                        
                        itemModel.LastSyncTime = DateTime.Now;
                        itemModel.SyncStatus = "Ready";
                        updated++;
                        details.Add($"Refreshed '{itemModel.Name}' at {Path.GetFileName(itemModel.LinkedFilePath)}.");
                    }
                }
                catch (Exception ex)
                {
                    // One failing workbook does not stop the others; its error message goes into
                    // the details.
                    details.Add($"Failed to update '{itemModel.Name}': {ex.Message}");
                }
            }

            // The result counts as a success only when at least one workbook was refreshed.
            result.Success = updated > 0;
            result.ExportedSchedulesCount = updated;
            result.Details = details;
            result.Message = $"Refreshed {updated} linked standalone schedule files.";
            return result;
        }

        /// <summary>
        /// Reads each linked workbook and writes changed cell values into the parameters of the
        /// elements whose ids sit in the first column. All edits go into one transaction.
        /// </summary>
        public static ScheduleSyncResult SyncParameters(Document doc, List<ScheduleItemModel> selectedSchedules)
        {
            var result = new ScheduleSyncResult();
            if (doc == null || selectedSchedules == null || selectedSchedules.Count == 0)
            {
                result.Success = false;
                result.Message = "No schedules selected.";
                return result;
            }

            int updatedParams = 0;
            int readOnlySkipped = 0;
            var details = new List<string>();

            // A single transaction covers every schedule. Per-schedule errors are caught inside
            // it, so edits already applied for other schedules are still committed.
            using (var trans = new Transaction(doc, "RalroLix: Push Column Edits from Excel Delta"))
            {
                trans.Start();
                foreach (var itemModel in selectedSchedules)
                {
                    if (string.IsNullOrEmpty(itemModel.LinkedFilePath) || !File.Exists(itemModel.LinkedFilePath))
                    {
                        details.Add($"Skipped '{itemModel.Name}': No linked file.");
                        continue;
                    }

                    try
                    {
                        // Read updated Excel structured grid
                        var sheets = XlsxWorkbook.LoadWorkbook(itemModel.LinkedFilePath);
                        // The sheet is matched by the raw schedule name or its sanitized form. If
                        // neither matches, the first sheet is used, which suits single-schedule
                        // files.
                        var sheetData = sheets.FirstOrDefault(s => 
                            s.SheetName.Equals(itemModel.Name, StringComparison.OrdinalIgnoreCase) ||
                            s.SheetName.Equals(SanitizeSheetName(itemModel.Name), StringComparison.OrdinalIgnoreCase)) 
                            ?? sheets.FirstOrDefault();

                        // Rows.Count counts every row, including group and total rows, so a sheet
                        // holding only those passes this check.
                        if (sheetData == null || sheetData.Rows.Count == 0)
                        {
                            details.Add($"Skipped '{itemModel.Name}': Linked file is empty or malformed.");
                            continue;
                        }

                        var headersList = sheetData.Headers;
                        int mapped = 0;

                        foreach (var rowValues in sheetData.Rows)
                        {
                            // First column (index 0) is Element ID
                            if (rowValues.Count == 0 || string.IsNullOrWhiteSpace(rowValues[0])) continue;
                            // Group, subtotal and total rows have an empty first cell, so this
                            // check and the one above skip them. Values that are not positive
                            // whole numbers are skipped too.
                            if (!long.TryParse(rowValues[0].Trim(), out long idLong) || idLong <= 0) continue;
                            
                            ElementId eid = new ElementId(idLong);
                            Element elem = doc.GetElement(eid);
                            if (elem == null) continue;

                            // Parameter values start from index 1 of rowValues/headersList
                            for (int cIdx = 1; cIdx < rowValues.Count && cIdx < headersList.Count; cIdx++)
                            {
                                // Cells are paired with headers by position. Index 0 is the id
                                // column, so parameter columns start at 1 and stop at the shorter
                                // of the row and the header list.
                                string paramName = headersList[cIdx];
                                string excelVal = rowValues[cIdx] ?? "";

                                if (string.IsNullOrWhiteSpace(paramName)) continue;

                                // The parameter is looked up on the instance only, by the header
                                // text as stored in the workbook, or without the unit the export
                                // appended to it (for example "Area (m²)" becomes "Area").
                                Parameter param = elem.LookupParameter(paramName)
                                    ?? elem.LookupParameter(System.Text.RegularExpressions.Regex.Replace(paramName, @"\s*[\(\[][^\(\[]*[\)\]]$", ""));
                                if (param != null && !param.IsReadOnly)
                                {
                                    // Only real changes are counted. A cell equal to the current
                                    // value, or one that fails to parse, adds nothing.
                                    bool changed = SetParameterValue(param, excelVal);
                                    if (changed)
                                    {
                                        mapped++;
                                        updatedParams++;
                                    }
                                }
                                else if (param != null && param.IsReadOnly)
                                {
                                    // A read-only parameter is counted once per cell it appears
                                    // in, whether or not the cell was edited.
                                    readOnlySkipped++;
                                }
                            }
                        }

                        // The item is stamped as synced even when no edit was applied.
                        itemModel.LastSyncTime = DateTime.Now;
                        itemModel.SyncStatus = "Ready";
                        details.Add($"Applied {mapped} edits to '{itemModel.Name}'.");
                    }
                    catch (Exception ex)
                    {
                        details.Add($"Failed deltas for '{itemModel.Name}': {ex.Message}");
                    }
                }
                trans.Commit();
            }

            // Success is true whenever any per-schedule detail was recorded, so processing at
            // least one item is enough, even with zero changes.
            result.Success = updatedParams > 0 || details.Count > 0;
            result.UpdatedElementsCount = updatedParams;
            result.ReadOnlySkippedCount = readOnlySkipped;
            result.Details = details;
            result.Message = $"Applied {updatedParams} parameter changes to model ({readOnlySkipped} read-only skipped).";
            return result;
        }

        /// <summary>
        /// Builds one sheet from a schedule. It tries the schedule's own delimited export first and
        /// falls back to reading the table cells directly. Either way, the hidden first column
        /// holds element ids.
        /// </summary>
        private static SheetData GetSheetData(Document doc, ViewSchedule sched)
        {
            var sheetData = new SheetData
            {
                SheetName = SanitizeSheetName(sched.Name),
                HasHiddenIdColumn = true
            };

            // A fresh folder named with a GUID keeps each call's export file apart from any other
            // call or leftover file. The finally block deletes the folder.
            string tempDir = Path.Combine(Path.GetTempPath(), "RalroLix_TempCSV_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            string tempFileName = "schedule_export.txt";
            string tempPath = Path.Combine(tempDir, tempFileName);
            bool success = false;

            try
            {
                // Export to CSV/TSV with Title and Headers enabled!
                var options = new ViewScheduleExportOptions
                {
                    FieldDelimiter = "\t",
                    Title = true,
                    ColumnHeaders = ExportColumnHeaders.OneRow,
                    HeadersFootersBlanks = true,
                    TextQualifier = ExportTextQualifier.DoubleQuote
                };

                // The export writes a title line, one header row and group headers and footers
                // with blanks, split by tabs and quoted with double quotes. ParseScheduleLines
                // relies on that layout.
                sched.Export(tempDir, tempFileName, options);

                if (File.Exists(tempPath))
                {
                    List<string> lines = new List<string>();
                    // The reader detects encoding from a byte order mark, so non-Latin headers and
                    // text are read correctly.
                    using (var reader = new StreamReader(tempPath, true))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            lines.Add(line);
                        }
                    }

                    if (lines.Count > 0)
                    {
                        // success is set only after parsing returns. An empty export file or an
                        // exception leaves it false.
                        ParseScheduleLines(doc, sched, lines, sheetData);
                        success = true;
                    }
                }
            }
            catch
            {
                // Suppress export errors, fallback handled below
            }
            finally
            {
                try
                {
                    if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                }
                catch { }
            }

            if (!success)
            {
                // The direct reader also runs when the export threw, so whatever the partial parse
                // already added to sheetData is still there when it adds its own headers and rows.
                ParseScheduleTableDirectly(doc, sched, sheetData);
            }

            return sheetData;
        }

        /// <summary>
        /// Turns the exported lines into headers and typed rows while tracking spreadsheet row
        /// numbers, so subtotal and total rows can carry SUBTOTAL formulas over the rows above them. It
        /// also assigns element ids to data rows, flags right-to-left content and adds units to
        /// numeric headers.
        /// </summary>
        private static void ParseScheduleLines(Document doc, ViewSchedule sched, List<string> lines, SheetData sheetData)
        {
            if (lines == null || lines.Count == 0) return;

            // Schedule title is always on Line 1
            string titleLine = lines[0].Trim('\t', ' ', '\r', '\n').Trim('<', '>', ' ', '\t', '\r', '\n');
            // The first line is treated as the title after trimming tabs, spaces and angle
            // brackets. If nothing is left, the schedule name is used.
            sheetData.Title = !string.IsNullOrWhiteSpace(titleLine) ? titleLine : sched.Name;

            // Right-to-left text in the title or any header switches the whole sheet to
            // right-to-left, which also picks the right-to-left fallback labels below.
            if (XlsxWorkbook.ContainsRtlText(sheetData.Title))
            {
                sheetData.IsRightToLeft = true;
            }

            int headerIdx = -1;
            for (int i = 1; i < lines.Count; i++)
            {
                string l = lines[i].Trim('\t', ' ', '\r', '\n');
                if (string.IsNullOrWhiteSpace(l)) continue;

                // Header row is the first non-empty row containing the tab delimiter
                if (lines[i].Contains("\t"))
                {
                    headerIdx = i;
                    break;
                }
            }

            if (headerIdx == -1)
            {
                // Fallback: treat the first line as columns
                headerIdx = 0;
                sheetData.Title = sched.Name;
            }

            // PARAMETERS: Populate Column Headers (starting at Excel Column B, or matrix index 1)
            string[] splitHeaders = lines[headerIdx].Split(new[] { '\t' });
            // Headers get one extra leading entry, so header index c+1 lines up with exported
            // column c and every row's Values list has the same offset.
            sheetData.Headers.Add("Unique ID"); // Index 0 is always Unique ID string (or Element ID)
            for (int c = 0; c < splitHeaders.Length; c++)
            {
                // Blank headers get a positional name. For example, an empty third column becomes
                // "Column 3".
                string headerVal = splitHeaders[c].Trim('\t', ' ', '\"', '\r', '\n');
                if (string.IsNullOrWhiteSpace(headerVal))
                    headerVal = $"Column {c + 1}";
                sheetData.Headers.Add(headerVal);
                if (XlsxWorkbook.ContainsRtlText(headerVal)) sheetData.IsRightToLeft = true;
            }

            // ELEMENTS: Pre-collect elements so we can assign Element IDs/Unique IDs sequentially
            List<Element> schedElements = new List<Element>();
            if (doc != null && sched != null)
            {
                try
                {
                    // These are the elements the schedule view shows. Each data row below takes
                    // one of them, so each id is used at most once. If collection fails, rows get
                    // empty ids.
                    schedElements = new FilteredElementCollector(doc, sched.Id)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .ToList();
                }
                catch { }
            }

            // Find totals row index so we can place formulas directly on it
            int totalsLineIdx = -1;
            // The scan runs from the bottom, so the last line containing "Total" or "Summary"
            // wins. That line is always treated as a summary row, whatever its cells look like.
            for (int i = lines.Count - 1; i > headerIdx; i--)
            {
                string l = lines[i];
                if (l.IndexOf("Grand Total", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    l.IndexOf("Total", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    l.IndexOf("Summary", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    totalsLineIdx = i;
                    break;
                }
            }

            // Excel Row index: Title is Excel Row 1, Headers are Excel Row 2. Data starts at Row 3.
            int currentExcelRow = !string.IsNullOrWhiteSpace(sheetData.Title) ? 3 : 2;
            // Holds the row number of the first data row, or -1 until one is seen. Grand totals
            // sum from here.
            int grandTotalExcelRow = -1;

            // This is a stack of open groups. The newest is at the end, and a subtotal removes its
            // group and every group opened after it.
            var groups = new List<SectionInfo>();

            // Parse data rows
            for (int i = headerIdx + 1; i < lines.Count; i++)
            {
                string line = lines[i];
                // Blank lines do not advance currentExcelRow, since they produce no sheet row.
                if (string.IsNullOrWhiteSpace(line.Trim('\t', ' ', '\r', '\n'))) continue;

                string[] splitVals = line.Split('\t');
                for (int s = 0; s < splitVals.Length; s++)
                {
                    // The same trim is applied to every cell so that keyword and group-title
                    // comparisons see bare text.
                    splitVals[s] = splitVals[s].Trim(' ', '\t', '"', '\r', '\n');
                }

                // A group heading has text only in its first cell. For example, "Level 1\t\t\t" is
                // a heading, while "Level 1\t12\t\t" is not. A one-column schedule can never
                // produce a heading.
                bool isGroupRow = (splitHeaders.Length > 1 && splitVals.Skip(1).All(v => string.IsNullOrWhiteSpace(v))) && !string.IsNullOrWhiteSpace(splitVals[0]);
                if (isGroupRow)
                {
                    // Schedule Group Row Detected!
                    string summaryName = splitVals[0];
                    // The group's data starts on the row after its heading. A heading written at
                    // row 3 opens a group starting at row 4.
                    groups.Add(new SectionInfo { Title = summaryName, StartExcelRow = currentExcelRow + 1 });
                    
                    var groupRow = new TableRow
                    {
                        RowType = SheetRowKind.MainTitle,
                        GroupTitle = splitVals[0],
                        ElementId = ""
                    };
                    // The heading row is padded to 1 + splitHeaders.Length cells, the same width
                    // as data rows.
                    groupRow.Values.Add(""); // Column A (hidden ID column)
                    groupRow.Values.Add(splitVals[0]); // Column B (displayed as Main Title header)
                    for (int j = 1; j < splitHeaders.Length; j++)
                    {
                        groupRow.Values.Add(""); 
                    }
                    sheetData.StructuredRows.Add(groupRow);
                    // The same list object is placed in both Rows and StructuredRows, so a change
                    // through one shows in the other.
                    sheetData.Rows.Add(groupRow.Values);
                    currentExcelRow++;
                    continue;
                }

                // A row counts as numeric when any cell after the first parses as a number under
                // its column header. The first cell is ignored because it usually holds a label.
                bool isNumeric = false;
                for (int j = 1; j < splitVals.Length; j++)
                {
                    string colName = j < splitHeaders.Length ? splitHeaders[j] : "";
                    var parsed = XlsxWorkbook.ParseCellValue(splitVals[j], colName);
                    if (parsed.IsNumeric)
                    {
                        isNumeric = true;
                        break;
                    }
                }

                // A total keyword in any cell, or being the line found by the bottom-up scan,
                // makes this a grand total (Summary) row.
                bool hasStandardKeywords = splitVals.Any(v => IsTotalText(v)) || i == totalsLineIdx;

                // GROUP TOTAL ROW: numeric row that closes an open group
                bool isGroupTotal = false;
                SectionInfo matchedGroup = null;

                // Without total keywords, a numeric row may still close a group. It is checked in
                // three ways in order: a section keyword closes the newest group, first-cell text
                // matching an open group title closes that group, and a blank first cell closes
                // the newest group.
                if (!hasStandardKeywords && isNumeric)
                {
                    // A section keyword marks a group total even when no group is open. In that
                    // case matchedGroup stays null and the range falls back to the first data row.
                    if (splitVals.Any(v => IsSectionText(v)))
                    {
                        isGroupTotal = true;
                        if (groups.Count > 0)
                        {
                            matchedGroup = groups[groups.Count - 1];
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(splitVals[0]))
                    {
                        string dataFirstCol = splitVals[0].Trim();
                        // Titles are compared newest-first and match when either text contains the
                        // other, case-insensitively. For example, a first cell "Level 1 Total"
                        // matches the group "Level 1". A non-blank first cell that matches no open
                        // group, or a row that matches a listed element (a schedule grouped by
                        // the value its first column shows), leaves the row as data.
                        for (int k = groups.Count - 1; k >= 0; k--)
                        {
                            string grpTitle = groups[k].Title;
                            if ((string.Equals(grpTitle, dataFirstCol, StringComparison.OrdinalIgnoreCase) ||
                                dataFirstCol.IndexOf(grpTitle, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                grpTitle.IndexOf(dataFirstCol, StringComparison.OrdinalIgnoreCase) >= 0) &&
                                FindBestElementMatch(schedElements, sheetData.Headers, splitVals) == null)
                            {
                                isGroupTotal = true;
                                matchedGroup = groups[k];
                                break;
                            }
                        }
                    }
                    else if (groups.Count > 0)
                    {
                        // A numeric row with an empty first cell closes the newest open group.
                        // With no open group it stays a data row.
                        isGroupTotal = true;
                        matchedGroup = groups[groups.Count - 1];
                    }
                }

                // GRAND TOTAL / GROUP TOTAL ROW
                if (hasStandardKeywords || isGroupTotal)
                {
                    string summaryName = "";
                    // The exported first cell is kept as the label when present. Otherwise a label
                    // is made: a grand-total label for keyword rows, a subtotal label built from
                    // the matched group title, or a plain subtotal label.
                    if (!string.IsNullOrWhiteSpace(splitVals[0]))
                    {
                        summaryName = splitVals[0];
                    }
                    else if (hasStandardKeywords)
                    {
                        summaryName = sheetData.IsRightToLeft ? "المجموع الكلي" : "Grand Total";
                    }
                    else if (matchedGroup != null && !string.IsNullOrWhiteSpace(matchedGroup.Title))
                    {
                        // The group title is wrapped between the prefix from Messages and a
                        // closing parenthesis, with separate prefixes for left-to-right and
                        // right-to-left sheets.
                        summaryName = sheetData.IsRightToLeft
                            ? Messages.SubtotalLabelPrefixRtl() + matchedGroup.Title + ")"
                            : Messages.SubtotalLabelPrefix() + matchedGroup.Title + ")";
                    }
                    else
                    {
                        summaryName = sheetData.IsRightToLeft ? "المجموع الفرعي" : "Sub-total";
                    }

                    // Grand totals start at the first data row. Before any data row has been seen,
                    // they start at the first row after the header: row 3 with a title, row 2
                    // without.
                    int defaultStartExcelRow = grandTotalExcelRow > 0 ? grandTotalExcelRow : (string.IsNullOrWhiteSpace(sheetData.Title) ? 2 : 3);
                    int groupStartExcelRow = hasStandardKeywords
                        ? defaultStartExcelRow
                        : (matchedGroup != null && matchedGroup.StartExcelRow > 0 ? matchedGroup.StartExcelRow : defaultStartExcelRow);
                    // The range ends on the row just above this total. For example, with group
                    // rows 4 and 5 and the subtotal at row 6, the range is 4 to 5. Max stops an
                    // empty group from giving a reversed range.
                    int groupEndExcelRow = Math.Max(groupStartExcelRow, currentExcelRow - 1);

                    var totalRow = new TableRow
                    {
                        RowType = hasStandardKeywords ? SheetRowKind.Summary : SheetRowKind.Subtotal,
                        GroupTitle = summaryName,
                        ElementId = ""
                    };
                    totalRow.Values.Add(""); // Column A (hidden ID column)
                    totalRow.Values.Add(summaryName); // Column B (label)

                    // Exported column j sits at Values index j+1, because index 0 is the hidden id
                    // and index 1 holds the label in place of exported column 0. Column 0 is never
                    // summed.
                    for (int j = 1; j < splitHeaders.Length; j++)
                    {
                        string rawVal = j < splitVals.Length ? splitVals[j] : "";
                        totalRow.Values.Add(rawVal);

                        string colHeader = j < splitHeaders.Length ? splitHeaders[j] : "";
                        var parsed = XlsxWorkbook.ParseCellValue(rawVal, colHeader);
                        if (parsed.IsNumeric)
                        {
                            string colLetter = XlsxWorkbook.ColumnLetters(j + 2);
                            // Values index j+1 corresponds to column number j+2, counting column A
                            // as 1. For example, j=1 sums the third column from groupStartExcelRow
                            // to groupEndExcelRow; SUBTOTAL skips the subtotal rows inside that
                            // range, so a grand total counts each row once. The parsed exported
                            // number is stored beside the formula as its cached value.
                            totalRow.Formulas[j + 1] = $"=SUBTOTAL(9,{colLetter}{groupStartExcelRow}:{colLetter}{groupEndExcelRow})";
                            totalRow.FormulaValues[j + 1] = parsed.Value;
                        }
                    }

                    sheetData.StructuredRows.Add(totalRow);
                    sheetData.Rows.Add(totalRow.Values);
                    currentExcelRow++;
                    if (matchedGroup != null)
                    {
                        int groupIdx = groups.IndexOf(matchedGroup);
                        if (groupIdx >= 0)
                        {
                            // Closing a group also drops any groups opened after it, so a stray
                            // nested heading cannot swallow later totals.
                            groups.RemoveRange(groupIdx, groups.Count - groupIdx);
                        }
                    }
                    continue;
                }

                // STANDARD DATA ROW
                if (grandTotalExcelRow == -1)
                {
                    // Only the first data row sets this, so every later grand total sums from the
                    // same starting row.
                    grandTotalExcelRow = currentExcelRow;
                }

                string uniqueId = "";
                if (schedElements.Count > 0)
                {
                    // The element is matched on the row's parameter values, since collector order
                    // is not the schedule's sorted or grouped order. A row that matches no element
                    // keeps an empty id, and a matched element is removed so it cannot be used twice.
                    Element matchedElem = FindBestElementMatch(schedElements, sheetData.Headers, splitVals);
                    if (matchedElem != null)
                    {
                        uniqueId = matchedElem.Id.Value.ToString();
                        schedElements.Remove(matchedElem);
                    }
                }

                var dataRow = new TableRow
                {
                    RowType = SheetRowKind.Normal,
                    ElementId = uniqueId
                };
                dataRow.Values.Add(uniqueId);
                // Data rows keep every exported column, including column 0, after the id. That
                // gives 1 + splitHeaders.Length cells, the same as heading rows.
                for (int j = 0; j < splitHeaders.Length; j++)
                {
                    string val = j < splitVals.Length ? splitVals[j] : "";
                    dataRow.Values.Add(val);
                }

                sheetData.StructuredRows.Add(dataRow);
                sheetData.Rows.Add(dataRow.Values);
                currentExcelRow++;
            }

            // Append the most common unit to numeric column headers
            for (int j = 0; j < splitHeaders.Length; j++)
            {
                // Headers are shifted by one for the id entry, so exported column j's header is at
                // index j+1.
                int colIdx = j + 1; // offset 1 for Unique ID
                if (colIdx < sheetData.Headers.Count)
                {
                    string hdr = sheetData.Headers[colIdx];
                    var unitCounts = new Dictionary<string, int>();
                    foreach (var row in sheetData.StructuredRows)
                    {
                        // Group headings are skipped. Subtotal and total rows are counted, since
                        // their values keep their units.
                        if (row.RowType == SheetRowKind.MainTitle) continue;
                        if (colIdx < row.Values.Count)
                        {
                            var pnum = XlsxWorkbook.ParseCellValue(row.Values[colIdx], hdr);
                            if (pnum.IsNumeric && !string.IsNullOrEmpty(pnum.Unit))
                            {
                                if (unitCounts.ContainsKey(pnum.Unit)) unitCounts[pnum.Unit]++;
                                else unitCounts[pnum.Unit] = 1;
                            }
                        }
                    }

                    if (unitCounts.Count > 0)
                    {
                        // The unit with the highest count wins. OrderByDescending is stable, so a
                        // tie goes to the unit seen first.
                        string mostCommonUnit = unitCounts.OrderByDescending(kv => kv.Value).First().Key;
                        if (!string.IsNullOrEmpty(mostCommonUnit))
                        {
                            // If header doesn't already have the unit, append it
                            if (!hdr.Contains(mostCommonUnit) && !hdr.Contains($"({mostCommonUnit})") && !hdr.Contains($"[{mostCommonUnit}]"))
                            {
                                // A header "Area" whose cells mostly parse with unit "m²" becomes
                                // "Area (m²)". SyncParameters looks parameters up by this stored
                                // header text.
                                sheetData.Headers[colIdx] = $"{hdr} ({mostCommonUnit})";
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches by case-insensitive substring, so any text containing "total", such as
        /// "Sub-total" or "Grand Total", counts. The extra terms are a right-to-left literal and
        /// two keywords from Messages.
        /// </summary>
        private static bool IsTotalText(string text)
        {
            return text.IndexOf("Total", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("المجموع الكلي", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf(Messages.TotalKeywordA(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf(Messages.TotalKeywordB(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Same case-insensitive substring test as IsTotalText, over "Grand Total", "Summary" and
        /// four keywords from Messages.
        /// </summary>
        private static bool IsSectionText(string text)
        {
            return text.IndexOf("Grand Total", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf(Messages.SectionKeywordA(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("Summary", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf(Messages.SectionKeywordB(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf(Messages.SectionKeywordC(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf(Messages.SectionKeywordD(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Finds an element for an exported row by comparing each column with the element's
        /// parameter of the same name. It returns the element that agrees on the most columns and
        /// disagrees on none, or null.
        /// </summary>
        private static Element FindBestElementMatch(List<Element> elements, List<string> headers, string[] values)
        {
            if (elements == null || elements.Count == 0) return null;

            // values[j] pairs with headers[j+1] because headers[0] is the id entry. The loop stops
            // at whichever list runs out first.
            int maxOffset = Math.Min(values.Length, headers.Count - 1);
            Element best = null;
            int bestScore = 0;
            foreach (Element e in elements)
            {
                int score = 0;
                bool conflict = false;
                for (int j = 0; j < maxOffset && !conflict; j++)
                {
                    string colName = headers[j + 1];
                    string searchVal = values[j].Trim('\t', ' ', '"', '\r', '\n');
                    if (string.IsNullOrWhiteSpace(searchVal)) continue;

                    // The instance is checked first and then the element's type, because a column
                    // may show a type parameter. Columns that name no parameter of either are
                    // ignored.
                    bool found = false, equal = false;
                    ElementId tid = e.GetTypeId();
                    Element typeElem = tid != null && tid != ElementId.InvalidElementId ? e.Document.GetElement(tid) : null;
                    foreach (Element src in new[] { e, typeElem })
                    {
                        Parameter p = src?.LookupParameter(colName);
                        if (p == null) continue;
                        found = true;
                        // Text parameters are compared by raw string and others by their formatted
                        // display value, since the exported cell shows display text. The comparison
                        // ignores case.
                        string pVal = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                        if (string.Equals(pVal, searchVal, StringComparison.OrdinalIgnoreCase)) { equal = true; break; }
                    }
                    if (!found) continue;
                    if (equal) score++;
                    else conflict = true;
                }
                if (!conflict && score > bestScore)
                {
                    best = e;
                    bestScore = score;
                }
            }
            return best;
        }

        /// <summary>
        /// An open group from a heading row, holding its title for subtotal matching and the first
        /// data row number for SUBTOTAL ranges.
        /// </summary>
        private class SectionInfo
        {
            public string Title { get; set; } = "";
            public int StartExcelRow { get; set; }
        }

        /// <summary>
        /// Fallback reader that copies the schedule's body cells as they are. Row 0 becomes the
        /// headers and every later row becomes a Normal row. There is no group or total detection,
        /// so no formulas are added and no units go into the headers.
        /// </summary>
        private static void ParseScheduleTableDirectly(Document doc, ViewSchedule sched, SheetData sheetData)
        {
            sheetData.Title = sched.Name;
            var tableData = sched.GetTableData();
            var bodySection = tableData?.GetSectionData(SectionType.Body);
            if (bodySection == null) return;

            int rows = bodySection.NumberOfRows;
            int cols = bodySection.NumberOfColumns;

            sheetData.Headers.Add("Unique ID");
            for (int c = 0; c < cols; c++)
            {
                // Row 0 of the body section is taken as the header row. Blank cells get positional
                // names, as in ParseScheduleLines.
                string headerVal = bodySection.GetCellText(0, c);
                if (string.IsNullOrWhiteSpace(headerVal))
                    headerVal = $"Column {c + 1}";
                sheetData.Headers.Add(headerVal);
                if (XlsxWorkbook.ContainsRtlText(headerVal)) sheetData.IsRightToLeft = true;
            }

            // Unlike the export path, a failure here is not caught and passes up to the caller.
            var elements = new FilteredElementCollector(doc, sched.Id)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();

            for (int r = 1; r < rows; r++)
            {
                var rowValues = new List<string>();
                var cells = new List<string>();
                for (int c = 0; c < cols; c++)
                {
                    string val = bodySection.GetCellText(r, c);
                    cells.Add(val ?? "");
                }

                // Ids come from matching the row's values with the elements' parameters, as in
                // ParseScheduleLines. Rows that match no element get an empty id, which
                // SyncParameters skips.
                Element matched = FindBestElementMatch(elements, sheetData.Headers, cells.ToArray());
                if (matched != null) elements.Remove(matched);
                string uniqueId = matched != null ? matched.Id.Value.ToString() : "";
                rowValues.Add(uniqueId);
                rowValues.AddRange(cells);
                sheetData.Rows.Add(rowValues);

                // The same list object serves as both the plain row and the structured row's
                // Values.
                var structRow = new TableRow
                {
                    RowType = SheetRowKind.Normal,
                    ElementId = uniqueId,
                    Values = rowValues
                };
                sheetData.StructuredRows.Add(structRow);
            }
        }

        /// <summary>
        /// Writes a text value into a parameter according to its storage type. It returns true only
        /// when the stored value actually changed. Element-id and other storage types are never
        /// written, and any exception counts as no change.
        /// </summary>
        private static bool SetParameterValue(Parameter param, string value)
        {
            try
            {
                switch (param.StorageType)
                {
                    case StorageType.String:
                        // Text is compared exactly, so a change in case or trailing spaces counts
                        // as an edit.
                        if (param.AsString() != value)
                        {
                            param.Set(value);
                            return true;
                        }
                        break;
                    case StorageType.Integer:
                        // Only plain whole numbers parse. A cell like "1.0" or "Yes" leaves the
                        // parameter unchanged.
                        if (int.TryParse(value, out int iVal) && param.AsInteger() != iVal)
                        {
                            param.Set(iVal);
                            return true;
                        }
                        break;
                    case StorageType.Double:
                        // Clean format string before parsing
                        string cleanVal = value.Replace(",", "");
                        // Commas are dropped first, so "1,250.5" parses as 1250.5 under the
                        // invariant culture. A comma used as a decimal separator would be lost the
                        // same way.
                        if (double.TryParse(cleanVal, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double dVal))
                        {
                            // The cell shows the number in the project's display units (for
                            // example millimetres), while the parameter stores internal units.
                            ForgeTypeId spec = param.Definition.GetDataType();
                            if (UnitUtils.IsMeasurableSpec(spec))
                                dVal = UnitUtils.ConvertToInternalUnits(dVal, param.Element.Document.GetUnits().GetFormatOptions(spec).GetUnitTypeId());
                            // Differences of 0.0001 or less are treated as equal, so values
                            // rounded in the sheet do not cause rewrites.
                            if (Math.Abs(param.AsDouble() - dVal) > 0.0001)
                            {
                                param.Set(dVal);
                                return true;
                            }
                        }
                        break;
                }
            }
            catch { }
            // Unsupported storage types, parse failures, unchanged values and exceptions all end
            // here with no change reported.
            return false;
        }

        /// <summary>
        /// Returns this project's schedule-id to file-path map from the shared JSON file. A missing
        /// file, unreadable JSON or an unknown project all give a new empty map, never null.
        /// </summary>
        private static Dictionary<string, string> GetProjectLinkedPaths(Document doc)
        {
            try
            {
                if (File.Exists(PathsCachePath))
                {
                    string json = File.ReadAllText(PathsCachePath);
                    var allProjectsPaths = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json);
                    // Projects are keyed by document title, so two open documents with the same
                    // title share one entry.
                    string docKey = doc.Title;
                    if (allProjectsPaths != null && allProjectsPaths.TryGetValue(docKey, out var projectPaths))
                    {
                        return projectPaths ?? new Dictionary<string, string>();
                    }
                }
            }
            catch { }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Read-modify-write of the shared JSON file that replaces only the entry for this
        /// document's title, keeping every other project's entry. All errors are swallowed, so a
        /// failed save loses only the remembered paths.
        /// </summary>
        private static void SaveProjectLinkedPaths(Document doc, Dictionary<string, string> pathsMap)
        {
            try
            {
                string dir = Path.GetDirectoryName(PathsCachePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                Dictionary<string, Dictionary<string, string>> allProjectsPaths = null;
                if (File.Exists(PathsCachePath))
                {
                    string json = File.ReadAllText(PathsCachePath);
                    allProjectsPaths = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json);
                }

                if (allProjectsPaths == null)
                {
                    allProjectsPaths = new Dictionary<string, Dictionary<string, string>>();
                }

                string docKey = doc.Title;
                // The map is stored as given, so any entry the caller did not load beforehand is
                // dropped for this project.
                allProjectsPaths[docKey] = pathsMap;

                string outJson = JsonConvert.SerializeObject(allProjectsPaths, Formatting.Indented);
                File.WriteAllText(PathsCachePath, outJson);
            }
            catch { }
        }

        /// <summary>
        /// Makes a valid worksheet name by removing characters that sheet names cannot contain and
        /// limiting the length to 31 characters. For example, "Doors: Level [1]" becomes "Doors
        /// Level 1". Empty or all-invalid input becomes "Schedule".
        /// </summary>
        private static string SanitizeSheetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Schedule";
            char[] invalid = new char[] { ':', '\\', '/', '?', '*', '[', ']' };
            string clean = new string(name.Where(c => !invalid.Contains(c)).ToArray()).Trim();
            // The cut is made after trimming, so a name cut at 31 characters can still end in a
            // space.
            if (clean.Length > 31) clean = clean.Substring(0, 31);
            return string.IsNullOrWhiteSpace(clean) ? "Schedule" : clean;
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with an underscore. For
        /// example, "Walls/Type A" becomes "Walls_Type A". Unlike sheet names, there is no length
        /// limit.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Schedule";
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name.Trim();
        }
    }
}
