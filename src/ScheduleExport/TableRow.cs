/*
 * Holds one row of an exported sheet: its kind, an element identifier, the cell strings by
 * position, a group title, and per-column formula text with computed numeric results. Every
 * collection starts empty rather than null, so callers can add to it directly, while the setters
 * replace a collection wholesale.
 */
using System.Collections.Generic;
using Resources2;

namespace ScheduleExport
{
    public class TableRow
    {
        // Row type
        private SheetRowKind rowType;
        public SheetRowKind RowType
        {
            get { return rowType; }
            set { rowType = value; }
        }

        // Element ID (for element rows)
        private string elementId = Messages.fft();
        /// <summary>
        /// Starts as the value of Messages.fft() and not null, for rows of every kind.
        /// </summary>
        public string ElementId
        {
            get { return elementId; }
            set { elementId = value; }
        }

        // Cell values
        private List<string> values = new List<string>();
        public List<string> Values
        {
            get { return values; }
            set { values = value; }
        }

        // Title text (for title rows)
        private string groupTitle = Messages.fft();
        public string GroupTitle
        {
            get { return groupTitle; }
            set { groupTitle = value; }
        }

        // Formula strings per column
        private Dictionary<int, string> formulas = new Dictionary<int, string>();
        /// <summary>
        /// Keys are column indexes; a formula here and its computed number in FormulaValues share a
        /// key, but nothing keeps the two dictionaries in step.
        /// </summary>
        public Dictionary<int, string> Formulas
        {
            get { return formulas; }
            set { formulas = value; }
        }

        // FormulaValues: computed numeric results per column
        private Dictionary<int, double> formulaValues = new Dictionary<int, double>();
        public Dictionary<int, double> FormulaValues
        {
            get { return formulaValues; }
            set { formulaValues = value; }
        }
    }
}
