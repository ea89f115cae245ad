/*
 * Turns lists of SheetData into a spreadsheet package, built by hand as a zip of XML parts, and
 * reads such packages back into SheetData. Saving first runs every cell through ParseCellValue to
 * collect number format codes in a StyleIndexRegistry. It then writes the fixed package parts and
 * the styles part, which assigns per-format cell style ids in that same registry. Last comes one
 * worksheet per sheet, reusing those ids. Each cell is classified against its column header:
 * numbers with an optional unit become numeric cells with derived formats, and everything else
 * stays text. Loading resolves sheets through the workbook relationships, expands shared strings
 * and splits each sheet into a title, a header row and data rows.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using RalroLix.Publish.ScheduleSync.Models;

namespace ScheduleExport
{
    /// <summary>
    /// Static helpers only, with no fields. All state for one save lives in the StyleIndexRegistry
    /// that SaveWorkbook builds and passes from step to step.
    /// </summary>
    public static class XlsxWorkbook
    {
        /// <summary>
        /// Entry point for export. The part order matters in one place: WriteStyles must run before
        /// the WriteSheet loop, because it fills the registry's StyleIndexByKey for the numeric
        /// style variants. The sheets written afterwards use that same registry. Sheet numbers are
        /// one-based. They must match the numbering in WriteContentTypes, WriteWorkbook and
        /// WriteWorkbookRelationships, which all count from 1 to sheets.Count.
        /// </summary>
        public static void SaveWorkbook(string path, System.Collections.Generic.List<SheetData> sheets, RalroLix.Publish.ScheduleSync.Models.ExcelStylingPreset preset, bool zebraStripes = true, bool autoFitColumns = true, bool horizontalBorders = true, bool verticalBorders = true, RalroLix.Publish.ScheduleSync.Models.ExcelTableAlignment alignment = RalroLix.Publish.ScheduleSync.Models.ExcelTableAlignment.Auto)
        {
            // A blank path is rejected before any file system work. Both argument checks throw
            // ArgumentException, taking the message and parameter-name text from the resource
            // class.
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException(Resources2.Messages.gnj(), Resources2.Messages.gnk());
            
            if (sheets == null || sheets.Count == 0)
                throw new ArgumentException(Resources2.Messages.gnl(), Resources2.Messages.gnm());
            
            // For a bare file name, Path.GetDirectoryName gives no directory. Nothing is created
            // then, and the file goes relative to the current directory.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            
            // An existing file is removed first, and the stream below also uses FileMode.Create.
            // The workbook is therefore always written from scratch and never merged with older
            // content.
            if (File.Exists(path))
                File.Delete(path);
            
            // The registry is completed before the archive opens. In create mode a ZipArchive
            // entry cannot be reopened once written, so the styles part must be written in one
            // pass with every format already known.
            StyleIndexRegistry registry = BuildStyleRegistry(sheets);
            
            // Disposing the archive and then the stream writes the zip central directory. The file
            // is not a complete package until both using blocks have ended.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // The content types part and the two relationship parts take the sheet count.
                // Their per-sheet entries must line up with the sheet parts that the loop below
                // writes.
                WriteContentTypes(archive, sheets.Count);
                WriteRootRelationships(archive);
                WriteCoreProperties(archive);
                WriteAppProperties(archive, sheets);
                WriteWorkbook(archive, sheets);
                WriteWorkbookRelationships(archive, sheets.Count);
                WriteTheme(archive);
                WriteStyles(archive, preset, horizontalBorders, verticalBorders, registry, alignment);
                
                // index + 1 is the one-based sheet number. It is used in the entry name and the
                // view line, and only sheet 1 gets the selected-tab text in WriteSheet.
                for (int index = 0; index < sheets.Count; index++)
                {
                    WriteSheet(archive, index + 1, sheets[index], preset, registry, zebraStripes, autoFitColumns);
                }
            }
        }
        
        /// <summary>
        /// Pre-scans every cell with the same header lookup and ParseCellValue call that WriteSheet
        /// uses. This registers every format code a numeric cell will need before WriteStyles
        /// enumerates the registry. The return value of LookupStyleId is ignored here; the call is
        /// made only for its registration.
        /// </summary>
        private static StyleIndexRegistry BuildStyleRegistry(System.Collections.Generic.List<SheetData> sheets)
        {
            var registry = new StyleIndexRegistry();
            
            // The gnd() and gne() format codes are registered first, unconditionally and in that
            // order, so they are present even for a sheet of pure text. gnd() is also the code
            // ParseCellValue gives to whole numbers.
            registry.LookupStyleId(Resources2.Messages.gnd());
            registry.LookupStyleId(Resources2.Messages.gne());
            
            foreach (var sheet in sheets)
            {
                // Structured rows take precedence over plain Rows, matching WriteSheet's choice. A
                // sheet whose StructuredRows list is empty falls through to Rows.
                if (sheet.StructuredRows != null && sheet.StructuredRows.Count > 0)
                {
                    foreach (var row in sheet.StructuredRows)
                    {
                        // Every column of every row is scanned, including group and total rows. A
                        // column past the end of Headers is parsed with the fft() text as its
                        // header, exactly as WriteSheet does, so both sides reach the same format.
                        for (int column = 0; column < row.Values.Count; column++)
                        {
                            string header = column < sheet.Headers.Count ? sheet.Headers[column] : Resources2.Messages.fft();
                            CellValue cell = ParseCellValue(row.Values[column], header);
                            // Only numeric results with a non-empty format code are registered.
                            // Text cells never add a format.
                            if (cell.IsNumeric && !string.IsNullOrEmpty(cell.FormatCode))
                            {
                                registry.LookupStyleId(cell.FormatCode);
                            }
                        }
                    }
                }
                else if (sheet.Rows != null)
                {
                    foreach (var rowValues in sheet.Rows)
                    {
                        for (int rowColumn = 0; rowColumn < rowValues.Count; rowColumn++)
                        {
                            string rowHeader = rowColumn < sheet.Headers.Count ? sheet.Headers[rowColumn] : Resources2.Messages.fft();
                            CellValue rowCell = ParseCellValue(rowValues[rowColumn], rowHeader);
                            if (rowCell.IsNumeric && !string.IsNullOrEmpty(rowCell.FormatCode))
                            {
                                registry.LookupStyleId(rowCell.FormatCode);
                            }
                        }
                    }
                }
            }
            
            return registry;
        }
        
        /// <summary>
        /// Classifies one cell's text as either a number with an optional unit or as text. It is
        /// public and is used by both the registry pre-scan and WriteSheet, so a change to these
        /// rules changes the registered formats and the written cells together. A fresh CellValue
        /// with IsNumeric left unset is returned for blank text, excluded headers, rejected units
        /// and numbers that cannot be parsed.
        /// </summary>
        public static CellValue ParseCellValue(string text, string header = "")
        {
            var result = new CellValue();
            
            // Blank or whitespace-only text returns early. Trimming happens only after this check,
            // so surrounding spaces never reach the pattern match.
            if (string.IsNullOrWhiteSpace(text))
                return result;
            
            text = text.Trim();
            
            // Header-based exclusion, case-insensitive: a header containing any of four marker
            // texts, or equal to one of two others, keeps the whole column as text even when its
            // values look numeric.
            if (!string.IsNullOrEmpty(header))
            {
                if (header.IndexOf(Resources2.Messages.gnn(), StringComparison.OrdinalIgnoreCase) >= 0 || 
                    header.IndexOf(Resources2.Messages.gno(), StringComparison.OrdinalIgnoreCase) >= 0 || 
                    header.IndexOf(Resources2.Messages.gjn(), StringComparison.OrdinalIgnoreCase) >= 0 || 
                    header.IndexOf(Resources2.Messages.gnp(), StringComparison.OrdinalIgnoreCase) >= 0 || 
                    header.Equals(Resources2.Messages.gml(), StringComparison.OrdinalIgnoreCase) || 
                    header.Equals(Resources2.Messages.gnq(), StringComparison.OrdinalIgnoreCase))
                {
                    return result;
                }
            }
            
            // The primary pattern from gnr() supplies the number in group gnt() and an optional
            // unit in group gnw(). When it fails, the gns() pattern is tried instead, and that
            // pattern names its unit group gnu() rather than gnw().
            var match = System.Text.RegularExpressions.Regex.Match(text, Resources2.Messages.gnr());
            
            if (!match.Success)
            {
                match = System.Text.RegularExpressions.Regex.Match(text, Resources2.Messages.gns());
                // On the fallback path the unit is taken exactly as captured. It skips the
                // trimming and the length and content checks that the primary path applies to its
                // unit.
                if (match.Success && double.TryParse(match.Groups[Resources2.Messages.gnt()].Value.Replace(Resources2.Messages.fth(), Resources2.Messages.fft()), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double altValue))
                {
                    result.IsNumeric = true;
                    result.Value = altValue;
                    result.Unit = match.Groups[Resources2.Messages.gnu()].Value;
                    result.Decimals = CountDecimals(match.Groups[Resources2.Messages.gnt()].Value);
                    // Whole numbers get the gnd() format; otherwise gnv() is followed by one zero
                    // per decimal, capped at four. For number text "3.25", Decimals is 2 and the
                    // code is gnv() plus "00". For "1.234567", Decimals stays 6 but only four
                    // zeros are appended.
                    result.FormatCode = result.Decimals > 0 ? Resources2.Messages.gnv() + new string('0', Math.Min(result.Decimals, 4)) : Resources2.Messages.gnd();
                    return result;
                }
                // A fallback match whose number does not parse still returns the non-numeric
                // result.
                return result;
            }
            
            var numberText = match.Groups[Resources2.Messages.gnt()].Value;
            // A unit group that took no part in the match yields the fft() text. A matched unit is
            // trimmed before it is checked.
            var unit = match.Groups[Resources2.Messages.gnw()].Success ? match.Groups[Resources2.Messages.gnw()].Value.Trim() : Resources2.Messages.fft();
            
            // Unit checks: a unit longer than 10 characters, one starting with fki(), or one
            // containing fko() and longer than 6 characters turns the whole value into text. A
            // 12-character unit is always rejected, while a 6-character unit containing fko()
            // passes.
            if (!string.IsNullOrEmpty(unit))
            {
                if (unit.Length > 10 || unit.StartsWith(Resources2.Messages.fki()) || (unit.Contains(Resources2.Messages.fko()) && unit.Length > 6))
                {
                    return result;
                }
            }
            
            // The fth() text is replaced in the number before parsing. NumberStyles.Any with the
            // invariant culture makes '.' the decimal separator whatever the machine locale is.
            // Text that matched the pattern but fails to parse leaves the result non-numeric.
            if (double.TryParse(numberText.Replace(Resources2.Messages.fth(), Resources2.Messages.fft()), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double value))
            {
                result.IsNumeric = true;
                result.Value = value;
                result.Unit = unit;
                result.Decimals = CountDecimals(numberText);
                result.FormatCode = result.Decimals > 0 ? Resources2.Messages.gnv() + new string('0', Math.Min(result.Decimals, 4)) : Resources2.Messages.gnd();
            }
            
            return result;
        }
        
        /// <summary>
        /// Counts the characters after the first '.', or returns 0 when there is no dot. For
        /// "12.345" the dot is at index 2 and the length is 6, giving 6 - 2 - 1 = 3. Only '.' is
        /// recognised, in line with the invariant-culture parse.
        /// </summary>
        private static int CountDecimals(string numberText)
        {
            var dotIndex = numberText.IndexOf('.');
            return dotIndex >= 0 ? numberText.Length - dotIndex - 1 : 0;
        }

        /// <summary>
        /// Reads a package back into one SheetData per resolved sheet part, in workbook order.
        /// Values come back only as strings, so numbers written as numeric cells return as their
        /// stored text. When the path does not exist, FileNotFoundException is thrown before
        /// anything is opened.
        /// </summary>
        public static System.Collections.Generic.List<SheetData> LoadWorkbook(string path)
        {
            if (!File.Exists(path))
                throw new System.IO.FileNotFoundException(Resources2.Messages.gnx(), path);
            
            var result = new System.Collections.Generic.List<SheetData>();
            
            // FileShare.ReadWrite lets the file be read while another process still holds it open
            // for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // Shared strings are loaded before any sheet, because cells refer to them by
                // index.
                var sharedStrings = ReadSharedStrings(archive);
                var sheetEntries = ReadSheetEntries(archive);
                
                foreach (var sheetEntry in sheetEntries)
                {
                    string sheetName = sheetEntry.Item1;
                    string entryPath = sheetEntry.Item2;
                    var entry = archive.GetEntry(entryPath);
                    // A sheet whose target has no matching zip entry is skipped, so the result can
                    // hold fewer sheets than the workbook lists.
                    if (entry == null) continue;
                    
                    var sheet = new SheetData { SheetName = sheetName };
                    
                    using (var entryStream = entry.Open())
                    using (var reader = XmlReader.Create(entryStream))
                    {
                        // currentRow is null outside a row element. Cells found outside a row are
                        // still read, but the null checks drop them.
                        System.Collections.Generic.List<string> currentRow = null;
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.Name == Resources2.Messages.gny())
                            {
                                currentRow = new System.Collections.Generic.List<string>();
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == Resources2.Messages.gnz())
                            {
                                // A missing reference or type attribute falls back to the fft()
                                // text. ColumnIndex turns a missing reference into column 0, which
                                // causes no padding.
                                string cellRef = reader.GetAttribute(Resources2.Messages.goa()) ?? Resources2.Messages.fft();
                                string cellType = reader.GetAttribute(Resources2.Messages.gob()) ?? Resources2.Messages.fft();
                                // Gaps between sparse cells are filled with fft() values so each
                                // value lands at its column position: a row holding only A5 and C5
                                // becomes [a, fft, c]. A reference that lies left of the current
                                // length is simply appended.
                                int columnIndex = ColumnIndex(cellRef);
                                while (currentRow != null && currentRow.Count < columnIndex) currentRow.Add(Resources2.Messages.fft());
                                // ReadCellValue consumes the cell's subtree, which leaves the
                                // outer reader on the cell's end tag. The outer loop then resumes
                                // after this cell.
                                string cellValue = ReadCellValue(reader, cellType, sharedStrings);
                                currentRow?.Add(cellValue ?? Resources2.Messages.fft());
                            }
                            else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == Resources2.Messages.gny())
                            {
                                // Rows with no cells are ignored entirely and play no part in
                                // title or header detection.
                                if (currentRow != null && currentRow.Count > 0)
                                {
                                    // While Headers is empty, each row is tested. A first cell
                                    // equal to goc(), case-insensitive, marks the header row. Any
                                    // other row sets Title to its first non-blank value, so with
                                    // several such rows the last one wins. If no row ever matches,
                                    // the sheet ends with a Title and no headers or data rows.
                                    if (sheet.Headers.Count == 0)
                                    {
                                        if (currentRow.Count > 0 && !currentRow[0].Equals(Resources2.Messages.goc(), StringComparison.OrdinalIgnoreCase))
                                        {
                                            var title = currentRow.FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
                                            sheet.Title = title ?? Resources2.Messages.fft();
                                        }
                                        else
                                        {
                                            sheet.Headers = currentRow;
                                        }
                                    }
                                    else
                                    {
                                        // Every row after the header row counts as data, including
                                        // group and total rows written by the exporter. Their row
                                        // kind is not recovered.
                                        sheet.Rows.Add(currentRow);
                                    }
                                }
                                // Resetting here means cells between rows have no row to join.
                                currentRow = null;
                            }
                        }
                    }
                    result.Add(sheet);
                }
            }
            return result;
        }
        
        /// <summary>
        /// Builds the shared string table in document order, so a string's list position is the
        /// index that cells use. For each goe() item, the text of every nested gob() element is
        /// concatenated, so a string stored in several runs comes back joined. Without the god()
        /// entry the list is empty, and ReadCellValue then returns raw indexes as text.
        /// </summary>
        private static System.Collections.Generic.List<string> ReadSharedStrings(ZipArchive archive)
        {
            var strings = new System.Collections.Generic.List<string>();
            var entry = archive.GetEntry(Resources2.Messages.god());
            if (entry == null) return strings;
            
            using (var stream = entry.Open())
            using (var reader = System.Xml.XmlReader.Create(stream))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name == Resources2.Messages.goe())
                    {
                        string text = Resources2.Messages.fft();
                        using (var subtree = reader.ReadSubtree())
                        {
                            while (subtree.Read())
                            {
                                if (subtree.NodeType == System.Xml.XmlNodeType.Element && subtree.Name == Resources2.Messages.gob())
                                {
                                    text += subtree.ReadElementContentAsString();
                                }
                            }
                        }
                        strings.Add(text);
                    }
                }
            }
            return strings;
        }
        
        /// <summary>
        /// Returns (sheet name, zip entry path) pairs. It maps relationship ids to targets from the
        /// gof() part, then walks the gjk() elements of the gok() workbook part in order. Only
        /// sheets whose relationship id resolves are kept.
        /// </summary>
        private static System.Collections.Generic.List<(string, string)> ReadSheetEntries(ZipArchive archive)
        {
            var result = new System.Collections.Generic.List<(string, string)>();
            var relationships = new System.Collections.Generic.Dictionary<string, string>();
            
            var relsEntry = archive.GetEntry(Resources2.Messages.gof());
            if (relsEntry != null)
            {
                using (var relsStream = relsEntry.Open())
                using (var relsReader = System.Xml.XmlReader.Create(relsStream))
                {
                    while (relsReader.Read())
                    {
                        if (relsReader.NodeType == System.Xml.XmlNodeType.Element && relsReader.Name == Resources2.Messages.gog())
                        {
                            string id = relsReader.GetAttribute(Resources2.Messages.goh());
                            string target = relsReader.GetAttribute(Resources2.Messages.goi());
                            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(target))
                            {
                                // Targets are normalised to start with goj(). Leading '/'
                                // characters are stripped before the prefix is added, and a target
                                // already starting with goj() is kept as it is. A repeated id
                                // overwrites the earlier target.
                                target = target.TrimStart('/'); if (!target.StartsWith(Resources2.Messages.goj())) target = Resources2.Messages.goj() + target;
                                relationships[id] = target;
                            }
                        }
                    }
                }
            }
            
            var workbookEntry = archive.GetEntry(Resources2.Messages.gok());
            if (workbookEntry != null)
            {
                using (var workbookStream = workbookEntry.Open())
                using (var workbookReader = System.Xml.XmlReader.Create(workbookStream))
                {
                    while (workbookReader.Read())
                    {
                        if (workbookReader.NodeType == System.Xml.XmlNodeType.Element && workbookReader.Name == Resources2.Messages.gjk())
                        {
                            // A sheet without a name attribute is named with the gjn() text. The
                            // relationship id is read from gom() first and from gon() second.
                            string name = workbookReader.GetAttribute(Resources2.Messages.gol()) ?? Resources2.Messages.gjn();
                            string relationId = workbookReader.GetAttribute(Resources2.Messages.gom()) ?? workbookReader.GetAttribute(Resources2.Messages.gon());
                            
                            if (!string.IsNullOrEmpty(relationId) && relationships.TryGetValue(relationId, out string sheetPath))
                            {
                                result.Add((name, sheetPath));
                            }
                        }
                    }
                }
            }
            
            // Runs only when no sheet resolved. It probes entries 1 to 20 with the same goo() + n
            // + gmi() naming that WriteSheet uses, and gaps are allowed: if only sheets 1 and 3
            // exist, they come back named gjn() + 1 and gjn() + 3.
            if (result.Count == 0)
            {
                for (int number = 1; number <= 20; number++)
                {
                    string entryName = Resources2.Messages.goo() + number + Resources2.Messages.gmi();
                    if (archive.GetEntry(entryName) != null)
                    {
                        result.Add((Resources2.Messages.gjn() + number, entryName));
                    }
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Returns the value from the cell's first gop() or gob() child, whichever comes first. A
        /// cell with neither child returns the fft() text.
        /// </summary>
        private static string ReadCellValue(XmlReader reader, string cellType, System.Collections.Generic.List<string> sharedStrings)
        {
            using (var subtree = reader.ReadSubtree())
            {
                while (subtree.Read())
                {
                    if (subtree.NodeType == XmlNodeType.Element && subtree.Name == Resources2.Messages.gop())
                    {
                        string text = subtree.ReadElementContentAsString();
                        // The value is treated as a shared string index only when the cell type
                        // equals goq() and the number lies within the table. A non-numeric or
                        // out-of-range index returns the raw text instead of throwing.
                        if (cellType == Resources2.Messages.goq() && int.TryParse(text, out int index) && index >= 0 && index < sharedStrings.Count)
                        {
                            return sharedStrings[index];
                        }
                        return text;
                    }
                    else if (subtree.NodeType == XmlNodeType.Element && subtree.Name == Resources2.Messages.gob())
                    {
                        return subtree.ReadElementContentAsString();
                    }
                }
            }
            return Resources2.Messages.fft();
        }
        
        /// <summary>
        /// Converts the letter prefix of a cell reference into a zero-based column, reading the
        /// letters as base-26 digits with A = 1. For "AB12", A gives 1 and B gives 1 × 26 + 2 = 28,
        /// so the result is 27. Reading stops at the first non-letter. An empty reference, or one
        /// with no letters, gives 0.
        /// </summary>
        private static int ColumnIndex(string cellRef)
        {
            if (string.IsNullOrEmpty(cellRef)) return 0;
            int index = 0;
            for (int position = 0; position < cellRef.Length; position++)
            {
                char ch = cellRef[position];
                if (!char.IsLetter(ch)) break;
                index = index * 26 + (char.ToUpper(ch) - 'A' + 1);
            }
            return Math.Max(0, index - 1);
        }
        
        /// <summary>
        /// Writes the content types part: nine fixed lines, then one override per sheet from 1 to
        /// sheetCount using the sheet part numbering, then a closing line.
        /// </summary>
        private static void WriteContentTypes(ZipArchive archive, int sheetCount)
        {
            var entry = archive.CreateEntry(Resources2.Messages.gor());
            using (var writer = new StreamWriter(entry.Open(), System.Text.Encoding.UTF8))
            {
                writer.WriteLine(Resources2.Messages.gos());
                writer.WriteLine(Resources2.Messages.got());
                writer.WriteLine(Resources2.Messages.gou());
                writer.WriteLine(Resources2.Messages.gov());
                writer.WriteLine(Resources2.Messages.gow());
                writer.WriteLine(Resources2.Messages.gox());
                writer.WriteLine(Resources2.Messages.goy());
                writer.WriteLine(Resources2.Messages.goz());
                writer.WriteLine(Resources2.Messages.gpa());
                
                for (int number = 1; number <= sheetCount; number++)
                {
                    writer.WriteLine(Resources2.Messages.gpb() + number + Resources2.Messages.gpc());
                }
                
                writer.WriteLine(Resources2.Messages.gpd());
            }
        }
        
        /// <summary>
        /// Writes the root relationships part from fixed lines only, independent of the sheets. It
        /// opens with the same gpf() line and closes with the same gpj() line as
        /// WriteWorkbookRelationships.
        /// </summary>
        private static void WriteRootRelationships(ZipArchive archive)
        {
            var entry = archive.CreateEntry(Resources2.Messages.gpe());
            using (var writer = new StreamWriter(entry.Open(), System.Text.Encoding.UTF8))
            {
                writer.WriteLine(Resources2.Messages.gos());
                writer.WriteLine(Resources2.Messages.gpf());
                writer.WriteLine(Resources2.Messages.gpg());
                writer.WriteLine(Resources2.Messages.gph());
                writer.WriteLine(Resources2.Messages.gpi());
                writer.WriteLine(Resources2.Messages.gpj());
            }
        }
        
        /// <summary>
        /// The current UTC time is formatted once with gpl() and reused for both timestamp lines,
        /// so the two are always identical.
        /// </summary>
        private static void WriteCoreProperties(ZipArchive archive)
        {
            var entry = archive.CreateEntry(Resources2.Messages.gpk());
            using (var writer = new StreamWriter(entry.Open(), System.Text.Encoding.UTF8))
            {
                var timestamp = DateTime.UtcNow.ToString(Resources2.Messages.gpl());
                writer.WriteLine(Resources2.Messages.gos());
                writer.WriteLine(Resources2.Messages.gpm());
                writer.WriteLine(Resources2.Messages.gpn());
                writer.WriteLine(Resources2.Messages.gpo());
                writer.WriteLine(Resources2.Messages.gpp() + timestamp + Resources2.Messages.gpq());
                writer.WriteLine(Resources2.Messages.gpr() + timestamp + Resources2.Messages.gps());
                writer.WriteLine(Resources2.Messages.gpt());
            }
        }
        
        /// <summary>
        /// Writes the sheet count twice, then each sheet name. Names pass through the same
        /// SafeSheetName and XML escaping as in WriteWorkbook, so both parts show identical names.
        /// The using declaration flushes the writer and closes the entry when the method returns.
        /// </summary>
        private static void WriteAppProperties(ZipArchive archive, System.Collections.Generic.List<SheetData> sheets)
        {
            var entry = archive.CreateEntry(Resources2.Messages.gpu());
            using var writer = new StreamWriter(entry.Open(), System.Text.Encoding.UTF8);
            writer.WriteLine(Resources2.Messages.gos());
            writer.WriteLine(Resources2.Messages.gpv());
            writer.WriteLine(Resources2.Messages.gpw());
            writer.WriteLine(Resources2.Messages.gpx());
            writer.WriteLine(Resources2.Messages.gpy());
            writer.WriteLine(Resources2.Messages.gpz() + sheets.Count + Resources2.Messages.gqa());
            writer.WriteLine(Resources2.Messages.gqb() + sheets.Count + Resources2.Messages.gqc());
            
            for (int index = 0; index < sheets.Count; index++)
            {
                // SecurityElement.Escape replaces the five XML special characters, so a name
                // containing '&' or '<' cannot break the markup.
                string sheetName = System.Security.SecurityElement.Escape(SafeSheetName(sheets[index].SheetName, index + 1));
                writer.WriteLine(Resources2.Messages.gqd() + sheetName + Resources2.Messages.gqe());
            }
            
            writer.WriteLine(Resources2.Messages.gqf());
            writer.WriteLine(Resources2.Messages.gqg());
            writer.WriteLine(Resources2.Messages.gqh());
            writer.WriteLine(Resources2.Messages.gqi());
        }
        
        /// <summary>
        /// Each sheet line carries the escaped safe name and index + 1 twice. These numbers must
        /// agree with the sheet relationship ids from WriteWorkbookRelationships and the entry
        /// numbers used by WriteSheet.
        /// </summary>
        private static void WriteWorkbook(ZipArchive archive, System.Collections.Generic.List<SheetData> sheets)
        {
            var entry = archive.CreateEntry(Resources2.Messages.gok());
            // The StreamWriter owns this stream and closes it when the writer is disposed.
            var entryStream = entry.Open();
            using (var writer = new System.IO.StreamWriter(entryStream, System.Text.Encoding.UTF8))
            {
                writer.WriteLine(Resources2.Messages.gos());
                writer.WriteLine(Resources2.Messages.gqj());
                writer.WriteLine(Resources2.Messages.gqk());
                writer.WriteLine(Resources2.Messages.gql());
                
                for (int index = 0; index < sheets.Count; index++)
                {
                    string sheetName = System.Security.SecurityElement.Escape(SafeSheetName(sheets[index].SheetName, index + 1));
                    writer.WriteLine(Resources2.Messages.gqm() + sheetName + Resources2.Messages.gqn() + (index + 1) + Resources2.Messages.gqo() + (index + 1) + Resources2.Messages.gqp());
                }
                
                writer.WriteLine(Resources2.Messages.gqq());
                writer.WriteLine(Resources2.Messages.gqr());
                writer.WriteLine(Resources2.Messages.gqs());
            }
        }
        
        /// <summary>
        /// Numbers the sheet relationships from 1 to sheetCount. The two remaining parts get the
        /// next ids so they never collide with a sheet.
        /// </summary>
        private static void WriteWorkbookRelationships(ZipArchive archive, int sheetCount)
        {
            var entry = archive.CreateEntry(Resources2.Messages.gof());
            using (var writer = new StreamWriter(entry.Open(), System.Text.Encoding.UTF8))
            {
                writer.WriteLine(Resources2.Messages.gos());
                writer.WriteLine(Resources2.Messages.gpf());
                
                for (int number = 1; number <= sheetCount; number++)
                {
                    writer.WriteLine(Resources2.Messages.gqt() + number + Resources2.Messages.gqu() + number + Resources2.Messages.gqv());
                }
                
                // With 3 sheets, these two lines get ids 4 and 5.
                writer.WriteLine(Resources2.Messages.gqt() + (sheetCount + 1) + Resources2.Messages.gqw());
                writer.WriteLine(Resources2.Messages.gqt() + (sheetCount + 2) + Resources2.Messages.gqx());
                writer.WriteLine(Resources2.Messages.gpj());
            }
        }
        
        /// <summary>
        /// Writes the stored theme text with Write instead of WriteLine, so no line break is added.
        /// </summary>
        private static void WriteTheme(ZipArchive archive)
        {
            var entry = archive.CreateEntry(Resources2.Messages.gqy());
            using (var writer = new StreamWriter(entry.Open(), System.Text.Encoding.UTF8))
            {
                writer.Write(Resources2.Messages.gqz());
            }
        }
        
        /// <summary>
        /// Builds the styles part. As a side effect it fills the registry's StyleIndexByKey with
        /// the cell style ids for every numeric style variant. Fixed cell styles take ids 0 to 7,
        /// and each used number format then gets four consecutive ids keyed 0 to 3. WriteSheet uses
        /// fixed ids 2, 3, 5 and 7 directly, so the order of the fixed cell style lines must be
        /// kept.
        /// </summary>
        private static void WriteStyles(
            ZipArchive archive, 
            ExcelStylingPreset preset, 
            bool horizontalBorders, 
            bool verticalBorders, 
            StyleIndexRegistry registry, 
            ExcelTableAlignment alignment = ExcelTableAlignment.Auto)
        {
            // Each colour takes the preset's value, or a default when the preset or that property
            // is null, and is then normalised. A null preset is allowed and gives the full default
            // palette.
            var titleBg = NormalizeHex(preset?.TitleBgHex ?? Resources2.Messages.gra());
            var titleText = NormalizeHex(preset?.TitleTextHex ?? Resources2.Messages.grb());
            var headerBg = NormalizeHex(preset?.HeaderBgHex ?? Resources2.Messages.grc());
            var headerText = NormalizeHex(preset?.HeaderTextHex ?? Resources2.Messages.grb());
            var groupHeaderBg = NormalizeHex(preset?.GroupHeaderBgHex ?? Resources2.Messages.grd());
            var groupHeaderText = NormalizeHex(preset?.GroupHeaderTextHex ?? Resources2.Messages.grc());
            var subtotalBg = NormalizeHex(preset?.SubtotalBgHex ?? Resources2.Messages.grd());
            var subtotalText = NormalizeHex(preset?.SubtotalTextHex ?? Resources2.Messages.grc());
            var grandTotalBg = NormalizeHex(preset?.GrandTotalBgHex ?? Resources2.Messages.gre());
            var grandTotalText = NormalizeHex(preset?.GrandTotalTextHex ?? Resources2.Messages.gra());
            var zebraBg = NormalizeHex(preset?.ZebraBgHex ?? Resources2.Messages.grf());
            var border = NormalizeHex(preset?.BorderHex ?? Resources2.Messages.grg());
            
            // When a border direction is off, both of its sides use the alternative fixed text
            // instead of the coloured one. The two flags act independently.
            string leftBorder = verticalBorders ? Resources2.Messages.gri() + border + Resources2.Messages.grj() : Resources2.Messages.grh();
            string rightBorder = verticalBorders ? Resources2.Messages.grl() + border + Resources2.Messages.grm() : Resources2.Messages.grk();
            string topBorder = horizontalBorders ? Resources2.Messages.gro() + border + Resources2.Messages.grp() : Resources2.Messages.grn();
            string bottomBorder = horizontalBorders ? Resources2.Messages.grr() + border + Resources2.Messages.grs() : Resources2.Messages.grq();
            
            // All three alignment strings always change together. Auto and any unlisted enum value
            // share grt(), the same value these lines start with.
            string titleAlign = Resources2.Messages.grt();
            string textAlign = Resources2.Messages.grt();
            string numberAlign = Resources2.Messages.grt();

            switch (alignment)
            {
                case ExcelTableAlignment.Left:
                    titleAlign = Resources2.Messages.gru();
                    textAlign = Resources2.Messages.gru();
                    numberAlign = Resources2.Messages.gru();
                    break;
                case ExcelTableAlignment.Right:
                    titleAlign = Resources2.Messages.grv();
                    textAlign = Resources2.Messages.grv();
                    numberAlign = Resources2.Messages.grv();
                    break;
                case ExcelTableAlignment.Auto:
                default:
                    titleAlign = Resources2.Messages.grt();
                    textAlign = Resources2.Messages.grt();
                    numberAlign = Resources2.Messages.grt();
                    break;
            }
            
            var stylesEntry = archive.CreateEntry(Resources2.Messages.grw());
            using (var writer = new StreamWriter(stylesEntry.Open(), System.Text.Encoding.UTF8))
            {
                writer.WriteLine(Resources2.Messages.gos());
                writer.WriteLine(Resources2.Messages.grx());
                
                // The number format list is written only when the registry holds at least one
                // format name. Each entry pairs the registry's id with its format code.
                if (registry.StyleIndexByName.Count > 0)
                {
                    writer.WriteLine(Resources2.Messages.gry() + registry.StyleIndexByName.Count + Resources2.Messages.gka());
                    foreach (var format in registry.StyleIndexByName)
                    {
                        writer.WriteLine(Resources2.Messages.grz() + format.Value + Resources2.Messages.gsa() + format.Key + Resources2.Messages.gqp());
                    }
                    writer.WriteLine(Resources2.Messages.gsb());
                }
                
                // Starts at 8 because the fixed cell style block below has exactly eight lines.
                // Adding or removing a fixed style means changing this number and cellStyleCount
                // together.
                int nextStyleId = 8;
                writer.WriteLine(Resources2.Messages.gsc());
                writer.WriteLine(Resources2.Messages.gsd());
                // Five coloured fonts follow the fixed font line. Each font's position in this
                // list is its font id, so reordering these lines changes which font a style gets.
                writer.WriteLine(Resources2.Messages.gse() + headerText + Resources2.Messages.gsf());
                writer.WriteLine(Resources2.Messages.gsg() + subtotalText + Resources2.Messages.gsf());
                writer.WriteLine(Resources2.Messages.gsh() + titleText + Resources2.Messages.gsf());
                writer.WriteLine(Resources2.Messages.gsg() + groupHeaderText + Resources2.Messages.gsf());
                writer.WriteLine(Resources2.Messages.gse() + grandTotalText + Resources2.Messages.gsf());
                writer.WriteLine(Resources2.Messages.gsi());
                writer.WriteLine(Resources2.Messages.gsj());
                writer.WriteLine(Resources2.Messages.gsk());
                writer.WriteLine(Resources2.Messages.gsl());
                // Six fills, each with one preset colour, follow the fixed fill lines. As with
                // fonts, a fill's position in the list is its id.
                writer.WriteLine(Resources2.Messages.gsm() + headerBg + Resources2.Messages.gsn());
                writer.WriteLine(Resources2.Messages.gsm() + zebraBg + Resources2.Messages.gsn());
                writer.WriteLine(Resources2.Messages.gsm() + titleBg + Resources2.Messages.gsn());
                writer.WriteLine(Resources2.Messages.gsm() + groupHeaderBg + Resources2.Messages.gsn());
                writer.WriteLine(Resources2.Messages.gsm() + grandTotalBg + Resources2.Messages.gsn());
                writer.WriteLine(Resources2.Messages.gsm() + subtotalBg + Resources2.Messages.gsn());
                writer.WriteLine(Resources2.Messages.gso());
                writer.WriteLine(Resources2.Messages.gsp());
                writer.WriteLine(Resources2.Messages.gsq());
                // The first border variant applies the chosen sides to all four edges. The next
                // three keep the chosen vertical sides and replace the remaining settings with
                // fixed texts coloured with the header background.
                writer.WriteLine(Resources2.Messages.gsr() + leftBorder + rightBorder + topBorder + bottomBorder + Resources2.Messages.gss());
                writer.WriteLine(Resources2.Messages.gsr() + leftBorder + rightBorder + Resources2.Messages.gro() + headerBg + Resources2.Messages.gst() + headerBg + Resources2.Messages.gsu());
                writer.WriteLine(Resources2.Messages.gsr() + leftBorder + rightBorder + Resources2.Messages.gsv() + headerBg + Resources2.Messages.gsw() + headerBg + Resources2.Messages.gsu());
                writer.WriteLine(Resources2.Messages.gsr() + leftBorder + rightBorder + Resources2.Messages.gro() + headerBg + Resources2.Messages.gsw() + headerBg + Resources2.Messages.gsu());
                writer.WriteLine(Resources2.Messages.gsx());
                writer.WriteLine(Resources2.Messages.gsy());
                writer.WriteLine(Resources2.Messages.gsz());
                writer.WriteLine(Resources2.Messages.gta());
                
                // Eight fixed styles plus four per used format. With two used formats the count is
                // 8 + 2 × 4 = 16, and the second format's variants get ids 12 to 15.
                var cellStyleCount = 8 + (registry.UsedStyleIndexes.Count * 4);
                writer.WriteLine(Resources2.Messages.gtb() + cellStyleCount + Resources2.Messages.gka());
                writer.WriteLine(Resources2.Messages.gtc());
                writer.WriteLine(Resources2.Messages.gtd() + titleAlign + Resources2.Messages.gte());
                writer.WriteLine(Resources2.Messages.gtf() + textAlign + Resources2.Messages.gte());
                writer.WriteLine(Resources2.Messages.gtg() + textAlign + Resources2.Messages.gte());
                writer.WriteLine(Resources2.Messages.gth() + textAlign + Resources2.Messages.gte());
                writer.WriteLine(Resources2.Messages.gti() + textAlign + Resources2.Messages.gte());
                writer.WriteLine(Resources2.Messages.gtj());
                writer.WriteLine(Resources2.Messages.gtk() + textAlign + Resources2.Messages.gte());
                
                // The iteration order of UsedStyleIndexes decides the ids. Each key is recorded
                // just before its line is written, so the ids always match the written position.
                foreach (var styleIndex in registry.UsedStyleIndexes)
                {
                    registry.StyleIndexByKey[(styleIndex, 0)] = nextStyleId++;
                    writer.WriteLine(Resources2.Messages.gtl() + styleIndex + Resources2.Messages.gtm() + numberAlign + Resources2.Messages.gte());
                    registry.StyleIndexByKey[(styleIndex, 1)] = nextStyleId++;
                    writer.WriteLine(Resources2.Messages.gtl() + styleIndex + Resources2.Messages.gtn() + numberAlign + Resources2.Messages.gte());
                    registry.StyleIndexByKey[(styleIndex, 2)] = nextStyleId++;
                    writer.WriteLine(Resources2.Messages.gtl() + styleIndex + Resources2.Messages.gto() + numberAlign + Resources2.Messages.gte());
                    registry.StyleIndexByKey[(styleIndex, 3)] = nextStyleId++;
                    writer.WriteLine(Resources2.Messages.gtl() + styleIndex + Resources2.Messages.gtp() + numberAlign + Resources2.Messages.gte());
                }
                
                writer.WriteLine(Resources2.Messages.gtq());
                writer.WriteLine(Resources2.Messages.gtr());
                writer.WriteLine(Resources2.Messages.gts());
                writer.WriteLine(Resources2.Messages.gtt());
                writer.WriteLine(Resources2.Messages.gtu());
            }
        }
        
        /// <summary>
        /// Writes one worksheet part. The layout is an optional title on row 1, then the header
        /// row, then the data. Structured rows are rendered by kind; otherwise the plain Rows are
        /// written, with a text check for total rows. Merge ranges collected along the way are
        /// written after the sheet data. Headers must not be null, and Rows must not be null
        /// whenever StructuredRows is null or empty.
        /// </summary>
        private static void WriteSheet(ZipArchive archive, int sheetNumber, SheetData sheet, ExcelStylingPreset preset, StyleIndexRegistry registry, bool zebraStripes, bool autoFitColumns)
        {
            var entry = archive.CreateEntry(Resources2.Messages.goo() + sheetNumber + Resources2.Messages.gmi());
            using var writer = new StreamWriter(entry.Open(), System.Text.Encoding.UTF8);
            writer.WriteLine(Resources2.Messages.gos());
            writer.WriteLine(Resources2.Messages.gtv());
            
            var hasTitle = !string.IsNullOrWhiteSpace(sheet.Title);
            // With a title, row 1 holds the title, row 2 the headers and the data starts at row 3.
            // Without a title, everything moves up one row.
            var headerRow = hasTitle ? 2 : 1;
            var firstDataRow = hasTitle ? 3 : 2;
            var dataRowCount = sheet.StructuredRows != null && sheet.StructuredRows.Count > 0
                ? sheet.StructuredRows.Count
                : sheet.Rows.Count;
            // The last row counts the data rows plus the title and header rows. 5 data rows with a
            // title give row 7, and Math.Max keeps the value at 1 or more.
            var lastRow = Math.Max(1, dataRowCount + (hasTitle ? 2 : 1));
            // The column count comes from the headers, else from the first structured or plain
            // row, else 1. The dimension and column loops therefore always see at least one
            // column; 4 columns give a last column of D.
            int columnCount = sheet.Headers.Count;
            if (columnCount == 0)
            {
                if (sheet.StructuredRows != null && sheet.StructuredRows.Count > 0 && sheet.StructuredRows[0].Values != null)
                {
                    columnCount = sheet.StructuredRows[0].Values.Count;
                }
                else if (sheet.Rows.Count > 0)
                {
                    columnCount = sheet.Rows[0].Count;
                }
            }
            if (columnCount == 0) columnCount = 1;
            
            string lastColumn = ColumnLetters(columnCount);
            
            writer.WriteLine(Resources2.Messages.gtw() + lastColumn + lastRow + Resources2.Messages.gqp());
            
            // The sheet is laid out right-to-left when it is flagged, or when any header or the
            // title contains a character in ContainsRtlText's ranges. Right-to-left sheets get a
            // view line without the row parameters that left-to-right sheets get.
            bool isRtl = sheet.IsRightToLeft || sheet.Headers.Any(text => ContainsRtlText(text)) || ContainsRtlText(sheet.Title);
            // Only the first sheet gets the gtx() text; every other sheet gets fft().
            string tabSelected = sheetNumber == 1 ? Resources2.Messages.gtx() : Resources2.Messages.fft();
            
            if (isRtl)
            {
                writer.WriteLine(Resources2.Messages.gty() + tabSelected + Resources2.Messages.gtz());
            }
            else
            {
                // Left-to-right sheets receive the title-plus-header row count and the first row
                // below it: 2 and 3 with a title, 1 and 2 without.
                int frozenRows = hasTitle ? 2 : 1;
                int topRow = frozenRows + 1;
                writer.WriteLine(Resources2.Messages.gty() + tabSelected + Resources2.Messages.gua() + frozenRows + Resources2.Messages.gub() + topRow + Resources2.Messages.guc() + topRow + Resources2.Messages.gud() + topRow + Resources2.Messages.gue());
            }
            
            writer.WriteLine(Resources2.Messages.guf());
            writer.WriteLine(Resources2.Messages.gug());
            
            // With HasHiddenIdColumn set, column 1 gets only the fixed guh() line. The width loop
            // below then starts at column 2, so column 1 never gets a computed width.
            if (sheet.HasHiddenIdColumn)
            {
                writer.WriteLine(Resources2.Messages.guh());
            }
            
            for (int column = sheet.HasHiddenIdColumn ? 2 : 1; column <= columnCount; column++)
            {
                // The width estimate starts at 10 characters and grows to the longest header, or
                // the longest value in the first 100 rows of this column. Later rows are not
                // sampled.
                int maxLength = 10;
                int columnIndex = column - 1;
                if (columnIndex < sheet.Headers.Count && !string.IsNullOrEmpty(sheet.Headers[columnIndex]))
                    maxLength = Math.Max(maxLength, sheet.Headers[columnIndex].Length);
                
                if (sheet.StructuredRows != null && sheet.StructuredRows.Count > 0)
                {
                    for (int sampleRow = 0; sampleRow < Math.Min(100, sheet.StructuredRows.Count); sampleRow++)
                    {
                        var sampleValues = sheet.StructuredRows[sampleRow].Values;
                        if (columnIndex < sampleValues.Count && !string.IsNullOrEmpty(sampleValues[columnIndex]))
                            maxLength = Math.Max(maxLength, sampleValues[columnIndex].Length);
                    }
                }
                else
                {
                    for (int sampleIndex = 0; sampleIndex < Math.Min(100, sheet.Rows.Count); sampleIndex++)
                    {
                        if (columnIndex < sheet.Rows[sampleIndex].Count && !string.IsNullOrEmpty(sheet.Rows[sampleIndex][columnIndex]))
                            maxLength = Math.Max(maxLength, sheet.Rows[sampleIndex][columnIndex].Length);
                    }
                }
                
                // Auto-fit adds 4 to the estimate and clamps it to 12–55. A 20-character longest
                // text gives 24, and a 70-character one gives 55. Because the estimate starts at
                // 10, an auto-fit width is never below 14. Without auto-fit every column is 16.
                double columnWidth = autoFitColumns ? Math.Max(12, Math.Min(55, maxLength + 4)) : 16;
                // Formatting with the invariant culture keeps the number's separator independent
                // of the machine locale.
                writer.WriteLine(Resources2.Messages.gui() + column + Resources2.Messages.guj() + column + Resources2.Messages.guk() + columnWidth.ToString(Resources2.Messages.gul(), System.Globalization.CultureInfo.InvariantCulture) + Resources2.Messages.gum());
            }
            
            writer.WriteLine(Resources2.Messages.gun());
            writer.WriteLine(Resources2.Messages.guo());

            // Merge ranges are collected while rows are written and are emitted only after the
            // sheet data.
            var mergeRanges = new System.Collections.Generic.List<string>();
            
            // Title row layout: column A gets the gur() cell, the title sits in column B, and
            // filler cells run from column C to the last column, which are then merged from B. 5
            // columns give a merge from B1 to E1, joined by guw(). With one column the title still
            // goes to B1 and no merge is added.
            if (hasTitle)
            {
                writer.WriteLine(Resources2.Messages.gup());
                var titleFirstCell = CellRef(0, 1);
                writer.WriteLine(Resources2.Messages.guq() + titleFirstCell + Resources2.Messages.gur());
                var titleCell = CellRef(1, 1);
                var titleText = System.Security.SecurityElement.Escape(sheet.Title);
                writer.WriteLine(Resources2.Messages.guq() + titleCell + Resources2.Messages.gus() + titleText + Resources2.Messages.gut());
                for (int titleColumn = 2; titleColumn < columnCount; titleColumn++)
                {
                    var titleFillerCell = CellRef(titleColumn, 1);
                    writer.WriteLine(Resources2.Messages.guq() + titleFillerCell + Resources2.Messages.guu());
                }
                writer.WriteLine(Resources2.Messages.guv());
                
                if (columnCount > 1)
                {
                    string titleMergeStart = CellRef(1, 1);
                    string titleMergeEnd = CellRef(columnCount - 1, 1);
                    mergeRanges.Add(titleMergeStart + Resources2.Messages.guw() + titleMergeEnd);
                }
            }
            
            writer.WriteLine(Resources2.Messages.gux() + headerRow + Resources2.Messages.guy());
            // The header row has exactly one cell per header, independent of columnCount. Null
            // headers are written as the fft() text.
            for (int headerIndex = 0; headerIndex < sheet.Headers.Count; headerIndex++)
            {
                var headerCell = CellRef(headerIndex, headerRow);
                var headerText = System.Security.SecurityElement.Escape(sheet.Headers[headerIndex] ?? Resources2.Messages.fft());
                writer.WriteLine(Resources2.Messages.guq() + headerCell + Resources2.Messages.guz() + headerText + Resources2.Messages.gut());
            }
            writer.WriteLine(Resources2.Messages.guv());
            
            if (sheet.StructuredRows != null && sheet.StructuredRows.Count > 0)
            {
                // dataRowNumber counts only ordinary data rows, so group and total rows do not
                // break the zebra pattern. For data, group header, data, the second data row is
                // shaded, not the third row on the sheet.
                int dataRowNumber = 0;
                for (int rowIndex = 0; rowIndex < sheet.StructuredRows.Count; rowIndex++)
                {
                    int excelRow = rowIndex + firstDataRow;
                    var row = sheet.StructuredRows[rowIndex];
                    switch (row.RowType)
                    {
                        // A group header copies the title layout on its own row: the gur() cell in
                        // A, the escaped GroupTitle in B, fillers up to the last column, and a
                        // merge from B when there are at least two columns. The row's Values are
                        // not written.
                        case SheetRowKind.GroupHeader:
                            writer.WriteLine(Resources2.Messages.gux() + excelRow + Resources2.Messages.gva());
                            var groupFirstCell = CellRef(0, excelRow);
                            writer.WriteLine(Resources2.Messages.guq() + groupFirstCell + Resources2.Messages.gur());
                            var groupTitleCell = CellRef(1, excelRow);
                            var groupTitle = System.Security.SecurityElement.Escape(row.GroupTitle ?? Resources2.Messages.fft());
                            writer.WriteLine(Resources2.Messages.guq() + groupTitleCell + Resources2.Messages.gvb() + groupTitle + Resources2.Messages.gut());
                            for (int groupColumn = 2; groupColumn < columnCount; groupColumn++)
                            {
                                var groupFillerCell = CellRef(groupColumn, excelRow);
                                writer.WriteLine(Resources2.Messages.guq() + groupFillerCell + Resources2.Messages.gvc());
                            }
                            writer.WriteLine(Resources2.Messages.guv());
                            
                            if (columnCount > 1)
                            {
                                string groupMergeStart = CellRef(1, excelRow);
                                string groupMergeEnd = CellRef(columnCount - 1, excelRow);
                                mergeRanges.Add(groupMergeStart + Resources2.Messages.guw() + groupMergeEnd);
                            }
                            break;
                            
                        case SheetRowKind.Subtotal:
                        case SheetRowKind.GrandTotal:
                            // Subtotals and grand totals differ only in their style numbers: row
                            // and label style 5 for grand totals, 7 for subtotals, both among the
                            // eight fixed styles every workbook writes.
                            // The label is GroupTitle when it is not blank, otherwise one of four
                            // fixed labels chosen by total kind and isRtl. Values at positions 0
                            // and 1 are never written.
                            bool isGrandTotal = row.RowType == SheetRowKind.GrandTotal;
                            int rowStyle = isGrandTotal ? 5 : 7;
                            int totalCellStyle = isGrandTotal ? 5 : 7;
                            writer.WriteLine(Resources2.Messages.gux() + excelRow + Resources2.Messages.gvd() + rowStyle + Resources2.Messages.gve());
                            var totalFirstCell = CellRef(0, excelRow);
                            writer.WriteLine(Resources2.Messages.guq() + totalFirstCell + Resources2.Messages.gur());
                            var totalLabelCell = CellRef(1, excelRow);
                            var totalLabel = System.Security.SecurityElement.Escape(!string.IsNullOrWhiteSpace(row.GroupTitle) ? row.GroupTitle : (isGrandTotal ? (isRtl ? Resources2.Messages.gvi() : Resources2.Messages.gvh()) : (isRtl ? Resources2.Messages.gvg() : Resources2.Messages.gvf())));
                            writer.WriteLine(Resources2.Messages.guq() + totalLabelCell + Resources2.Messages.gvj() + totalCellStyle + Resources2.Messages.gvk() + totalLabel + Resources2.Messages.gut());
                            for (int totalColumn = 2; totalColumn < columnCount; totalColumn++)
                            {
                                var totalCell = CellRef(totalColumn, excelRow);
                                // Every column from index 2 up to the last is written, even when
                                // the row has fewer values. A missing value counts as the fft()
                                // text and still gets a styled cell.
                                string rawValue = totalColumn < row.Values.Count ? row.Values[totalColumn] : Resources2.Messages.fft();
                                string totalHeader = totalColumn < sheet.Headers.Count ? sheet.Headers[totalColumn] : Resources2.Messages.fft();
                                var parsed = ParseCellValue(rawValue, totalHeader);
                                int formatId = parsed.IsNumeric ? registry.LookupStyleId(parsed.FormatCode) : 0;
                                // Numeric totals get a registry style with the grand-total or
                                // subtotal flag set and no shading. Non-numeric cells fall back to
                                // the fixed label style of the same row kind.
                                int styleId = parsed.IsNumeric ? registry.MapStyleIndex(formatId, false, isGrandTotal, !isGrandTotal) : totalCellStyle;
                                string formula;
                                // A non-blank formula for this column takes priority over the
                                // value. Its cached result is the stored FormulaValues entry when
                                // there is one, otherwise the parsed number, and it is written
                                // with the invariant culture.
                                if (row.Formulas.TryGetValue(totalColumn, out formula) && !string.IsNullOrWhiteSpace(formula))
                                {
                                    var cachedValue = row.FormulaValues.TryGetValue(totalColumn, out var storedValue) ? storedValue : parsed.Value;
                                    var escapedFormula = System.Security.SecurityElement.Escape(formula);
                                    writer.WriteLine(Resources2.Messages.guq() + totalCell + Resources2.Messages.gvj() + styleId + Resources2.Messages.gvl() + escapedFormula + Resources2.Messages.gvm() + cachedValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + Resources2.Messages.gvn());
                                }
                                else if (parsed.IsNumeric)
                                {
                                    writer.WriteLine(Resources2.Messages.guq() + totalCell + Resources2.Messages.gvj() + styleId + Resources2.Messages.gvo() + parsed.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + Resources2.Messages.gvn());
                                }
                                else if (!string.IsNullOrWhiteSpace(rawValue))
                                {
                                    string escapedValue = System.Security.SecurityElement.Escape(rawValue);
                                    writer.WriteLine(Resources2.Messages.guq() + totalCell + Resources2.Messages.gvj() + styleId + Resources2.Messages.gvk() + escapedValue + Resources2.Messages.gut());
                                }
                                else
                                {
                                    // Blank values still produce a cell that carries the style id,
                                    // only without a value.
                                    writer.WriteLine(Resources2.Messages.guq() + totalCell + Resources2.Messages.gvj() + styleId + Resources2.Messages.gqp());
                                }
                            }
                            writer.WriteLine(Resources2.Messages.guv());
                            break;
                            
                        default:
                            bool alternate = zebraStripes && dataRowNumber % 2 == 1;
                            dataRowNumber++;
                            writer.WriteLine(Resources2.Messages.gux() + excelRow + Resources2.Messages.gvp());
                            // Values past columnCount are dropped. A short row simply ends early,
                            // with no filler cells.
                            for (int valueIndex = 0; valueIndex < row.Values.Count && valueIndex < columnCount; valueIndex++)
                            {
                                var cellRef = CellRef(valueIndex, excelRow);
                                string cellText = row.Values[valueIndex] ?? Resources2.Messages.fft();
                                
                                // Column A is handled separately: a positive whole number is
                                // written as a number with gvq() markup. Anything else, including
                                // 0, negatives and text, becomes the value-less gur() cell, so its
                                // text is not written.
                                if (valueIndex == 0)
                                {
                                    long elementId = 0;
                                    if (long.TryParse(cellText, out elementId) && elementId > 0)
                                    {
                                        writer.WriteLine(Resources2.Messages.guq() + cellRef + Resources2.Messages.gvq() + elementId + Resources2.Messages.gvn());
                                    }
                                    else
                                    {
                                        writer.WriteLine(Resources2.Messages.guq() + cellRef + Resources2.Messages.gur());
                                    }
                                }
                                else
                                {
                                    // Other columns are classified by ParseCellValue against their
                                    // header. Numbers get the registry style for their format and
                                    // shading. Text uses fixed style 3 on shaded rows and 2
                                    // otherwise.
                                    string valueHeader = valueIndex < sheet.Headers.Count ? sheet.Headers[valueIndex] : Resources2.Messages.fft();
                                    var valueCell = ParseCellValue(cellText, valueHeader);
                                    if (valueCell.IsNumeric)
                                    {
                                        int numberFormatId = registry.LookupStyleId(valueCell.FormatCode);
                                        int numberStyleId = registry.MapStyleIndex(numberFormatId, alternate, false, false);
                                        writer.WriteLine(Resources2.Messages.guq() + cellRef + Resources2.Messages.gvj() + numberStyleId + Resources2.Messages.gvo() + valueCell.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + Resources2.Messages.gvn());
                                    }
                                    else
                                    {
                                        int textStyleId = alternate ? 3 : 2;
                                        var escapedText = System.Security.SecurityElement.Escape(cellText);
                                        writer.WriteLine(Resources2.Messages.guq() + cellRef + Resources2.Messages.gvj() + textStyleId + Resources2.Messages.gvk() + escapedText + Resources2.Messages.gut());
                                    }
                                }
                            }
                            writer.WriteLine(Resources2.Messages.guv());
                            break;
                    }
                }
            }
            else
            {
                // Plain rows alternate by their own index, because there are no group rows to
                // skip.
                for (int plainRowIndex = 0; plainRowIndex < sheet.Rows.Count; plainRowIndex++)
                {
                    int plainExcelRow = plainRowIndex + firstDataRow;
                    bool plainAlternate = zebraStripes && plainRowIndex % 2 == 1;
                    var rowValues = sheet.Rows[plainRowIndex];
                    // A plain row counts as a total row when any of its cells contains one of
                    // three marker texts, case-insensitive. gvg() is the same text used above as
                    // the right-to-left subtotal label. A marker in any cell styles the whole row.
                    bool isTotalRow = rowValues.Any(text => text != null && (
                        text.IndexOf(Resources2.Messages.gxj(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                        text.IndexOf(Resources2.Messages.gxk(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                        text.IndexOf(Resources2.Messages.gvg(), StringComparison.OrdinalIgnoreCase) >= 0));
                        
                    writer.WriteLine(Resources2.Messages.gux() + plainExcelRow + Resources2.Messages.gvp());
                    for (int plainColumn = 0; plainColumn < rowValues.Count && plainColumn < columnCount; plainColumn++)
                    {
                        var plainCellRef = CellRef(plainColumn, plainExcelRow);
                        var plainText = rowValues[plainColumn] ?? Resources2.Messages.fft();
                        
                        if (plainColumn == 0)
                        {
                            long plainElementId = 0;
                            if (long.TryParse(plainText, out plainElementId) && plainElementId > 0)
                            {
                                writer.WriteLine(Resources2.Messages.guq() + plainCellRef + Resources2.Messages.gvq() + plainElementId + Resources2.Messages.gvn());
                            }
                            else
                            {
                                writer.WriteLine(Resources2.Messages.guq() + plainCellRef + Resources2.Messages.gur());
                            }
                        }
                        else
                        {
                            var plainHeader = plainColumn < sheet.Headers.Count ? sheet.Headers[plainColumn] : Resources2.Messages.fft();
                            var plainCell = ParseCellValue(plainText, plainHeader);
                            
                            // In a total row, numbers use the registry style with the grand-total
                            // flag and no shading, and text uses fixed style 5. Column A still
                            // follows the number rule above.
                            if (isTotalRow)
                            {
                                int totalFormatId = plainCell.IsNumeric ? registry.LookupStyleId(plainCell.FormatCode) : 0;
                                int totalStyleId = plainCell.IsNumeric ? registry.MapStyleIndex(totalFormatId, false, true, false) : 5;
                                if (plainCell.IsNumeric)
                                {
                                    writer.WriteLine(Resources2.Messages.guq() + plainCellRef + Resources2.Messages.gvj() + totalStyleId + Resources2.Messages.gvo() + plainCell.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + Resources2.Messages.gvn());
                                }
                                else
                                {
                                    writer.WriteLine(Resources2.Messages.guq() + plainCellRef + Resources2.Messages.gvj() + totalStyleId + Resources2.Messages.gvk() + System.Security.SecurityElement.Escape(plainText) + Resources2.Messages.gut());
                                }
                            }
                            else if (plainCell.IsNumeric)
                            {
                                int plainFormatId = registry.LookupStyleId(plainCell.FormatCode);
                                int plainStyleId = registry.MapStyleIndex(plainFormatId, plainAlternate, false, false);
                                writer.WriteLine(Resources2.Messages.guq() + plainCellRef + Resources2.Messages.gvj() + plainStyleId + Resources2.Messages.gvo() + plainCell.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + Resources2.Messages.gvn());
                            }
                            else
                            {
                                int plainTextStyleId = plainAlternate ? 3 : 2;
                                var plainEscaped = System.Security.SecurityElement.Escape(plainText);
                                writer.WriteLine(Resources2.Messages.guq() + plainCellRef + Resources2.Messages.gvj() + plainTextStyleId + Resources2.Messages.gvk() + plainEscaped + Resources2.Messages.gut());
                            }
                        }
                    }
                    writer.WriteLine(Resources2.Messages.guv());
                }
            }
            
            writer.WriteLine(Resources2.Messages.gvr());
            
            // The merge list and its count are written only when at least one range exists.
            if (mergeRanges.Count > 0)
            {
                writer.WriteLine(Resources2.Messages.gvs() + mergeRanges.Count + Resources2.Messages.gka());
                foreach (string mergeRange in mergeRanges)
                    writer.WriteLine(Resources2.Messages.gvt() + mergeRange + Resources2.Messages.gqp());
                writer.WriteLine(Resources2.Messages.gvu());
            }
            
            writer.WriteLine(Resources2.Messages.gvv());
            writer.WriteLine(Resources2.Messages.gvw());
            writer.WriteLine(Resources2.Messages.gvx());
        }

        /// <summary>
        /// Converts a one-based column number to letters in bijective base 26: 1 is A, 26 is Z, 27
        /// is AA. For 28, (28 - 1) % 26 = 1 gives B, then (28 - 1) / 26 = 1 gives A, so the result
        /// is AB. Zero or a negative number produces no letters and returns gvy() instead.
        /// </summary>
        public static string ColumnLetters(int number)
        {
            string letters = Resources2.Messages.fft();
            for (int remaining = number; remaining > 0; remaining = (remaining - 1) / 26)
            {
                int offset = (remaining - 1) % 26;
                var letter = (char)('A' + offset);
                letters = letter + letters;
            }
            return !string.IsNullOrEmpty(letters) ? letters : Resources2.Messages.gvy();
        }
        
        /// <summary>
        /// Takes a zero-based column and a one-based row, so CellRef(0, 1) is A1 and CellRef(27, 5)
        /// is AB5.
        /// </summary>
        private static string CellRef(int column, int row)
        {
            return $"{ColumnLetters(column + 1)}{row}";
        }
        
        /// <summary>
        /// Removes the seven characters that sheet names may not contain, trims the result and cuts
        /// it to 31 characters, the spreadsheet limit for sheet names. Blank input, or a name made
        /// only of removed characters, becomes gjn() followed by the one-based sheet number.
        /// </summary>
        private static string SafeSheetName(string name, int number)
        {
            char[] invalidChars = { ':', '\\', '/', '?', '*', '[', ']' };
            if (string.IsNullOrWhiteSpace(name)) return Resources2.Messages.gjn() + number;
                
            string cleaned = new string(name.Where(ch => !invalidChars.Contains(ch)).ToArray()).Trim();
            if (cleaned.Length > 31) cleaned = cleaned.Substring(0, 31);
            return !string.IsNullOrWhiteSpace(cleaned) ? cleaned : Resources2.Messages.gjn() + number;
        }

        /// <summary>
        /// Trims the text, drops any leading '#' characters and upper-cases the rest, so " #1f4e79"
        /// becomes "1F4E79". Blank input gives gvz().
        /// </summary>
        private static string NormalizeHex(string hex)
        {
            return string.IsNullOrWhiteSpace(hex) ? Resources2.Messages.gvz() : hex.Trim().TrimStart('#').ToUpperInvariant();
        }
        
        /// <summary>
        /// Returns true as soon as one character falls inside any of the five code point ranges;
        /// blank text is false. Each char is one UTF-16 code unit, and every range lies within a
        /// single code unit.
        /// </summary>
        public static bool ContainsRtlText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            foreach (var ch in text)
            {
                if ((ch >= 0x0600 && ch <= 0x06FF) || (ch >= 0x0750 && ch <= 0x077F) ||
                    (ch >= 0x08A0 && ch <= 0x08FF) || (ch >= 0xFB50 && ch <= 0xFDFF) ||
                    (ch >= 0xFE70 && ch <= 0xFEFF))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
