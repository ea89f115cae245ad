// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Schedule export: ViewSchedule.Export writes the delimited text file Revit writes (title line, one
// heading row, group headers, footers and blank lines for the sort/group fields that show them, and
// the grand total row), from the schedule's fields and the elements' parameter values. A view-scoped
// collector on a schedule returns the elements the schedule lists. Non-itemized rows are not merged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class ViewScheduleExportOptions
    {
        public string FieldDelimiter { get; set; } = "\t";
        public bool Title { get; set; } = true;
        public ExportColumnHeaders ColumnHeaders { get; set; } = ExportColumnHeaders.OneRow;
        public bool HeadersFootersBlanks { get; set; } = true;
        public ExportTextQualifier TextQualifier { get; set; } = ExportTextQualifier.DoubleQuote;
    }

    public partial class ViewSchedule
    {
        /// <summary>Writes the schedule as delimited text to folder/name (UTF-16, as Revit writes it).</summary>
        public void Export(string folder, string name, ViewScheduleExportOptions options)
        {
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The folder does not exist.");
            options = options ?? new ViewScheduleExportOptions();
            var fields = Definition.GetVisibleFields();
            string q = options.TextQualifier == ExportTextQualifier.DoubleQuote ? "\"" : options.TextQualifier == ExportTextQualifier.Quote ? "'" : "";
            var lines = new List<string>();
            Func<IEnumerable<string>, string> line = cells => string.Join(options.FieldDelimiter, cells.Select(c => q + c + q));

            if (options.Title) lines.Add(Name);
            if (options.ColumnHeaders != ExportColumnHeaders.None) lines.Add(line(fields.Select(f => f.ColumnHeading)));

            var groups = options.HeadersFootersBlanks
                ? Definition.GetSortGroupFields().Where(g => g.ShowHeader || g.ShowFooter || g.ShowBlankLine).ToList()
                : new List<ScheduleSortGroupField>();
            var elements = GetScheduledElements().ToList();
            EmitRows(elements, groups, 0, fields, lines, line);

            if (Definition.ShowGrandTotal)
            {
                string title = (Definition.ShowGrandTotalTitle ? Definition.GrandTotalTitle : "")
                    + (Definition.ShowGrandTotalCount ? (Definition.ShowGrandTotalTitle ? ": " : "") + elements.Count : "");
                lines.Add(line(TotalsRow(title, elements, fields)));
            }
            File.WriteAllLines(Path.Combine(folder, name), lines, Encoding.Unicode);
        }

        private void EmitRows(List<Element> elements, List<ScheduleSortGroupField> groups, int level, IList<ScheduleField> fields,
            List<string> lines, Func<IEnumerable<string>, string> line)
        {
            if (level >= groups.Count)
            {
                foreach (var e in elements) lines.Add(line(fields.Select(f => Definition.FieldText(e, f))));
                return;
            }
            var sg = groups[level];
            var field = Definition.GetField(sg.FieldId);
            foreach (var group in elements.GroupBy(e => Definition.FieldText(e, field)))
            {
                var members = group.ToList();
                if (sg.ShowHeader) lines.Add(line(new[] { group.Key }.Concat(fields.Skip(1).Select(_ => ""))));
                EmitRows(members, groups, level + 1, fields, lines, line);
                if (sg.ShowFooter) lines.Add(line(TotalsRow(group.Key + ": " + members.Count, members, fields)));
                if (sg.ShowBlankLine) lines.Add(line(fields.Select(_ => "")));
            }
        }

        /// <summary>The label in the first column, then the sum of each field shown with totals.</summary>
        private IEnumerable<string> TotalsRow(string label, List<Element> elements, IList<ScheduleField> fields)
        {
            yield return label;
            foreach (var f in fields.Skip(1))
            {
                if (f.DisplayType != ScheduleFieldDisplayType.Totals) { yield return ""; continue; }
                double sum = elements.Sum(e => double.TryParse(Definition.FieldText(e, f), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0);
                yield return sum.ToString("0.###", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>FilteredElementCollector(doc, scheduleId): the elements the schedule lists.</summary>
        internal protected override bool IsElementVisible(Element e) => GetScheduledElements().Any(x => x.Id == e.Id);
    }

    public static partial class UnitUtils
    {
        /// <summary>Specs with units: those the stand-in's Units formats (length, area, volume, angle).</summary>
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) =>
            specTypeId == SpecTypeId.Length || specTypeId == SpecTypeId.Area || specTypeId == SpecTypeId.Volume || specTypeId == SpecTypeId.Angle;
    }
}
