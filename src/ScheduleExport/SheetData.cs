/*
 * Collects one sheet's content before it is written: name and title, header strings, rows held
 * both as plain string lists and as TableRow objects, and flags for a hidden ID column and text
 * direction. The two row lists are independent, so nothing here keeps them the same length or
 * order. Name and title start null, while the collections start empty.
 */
using System.Collections.Generic;

namespace ScheduleExport
{
    public class SheetData
    {
        // Sheet name (can be edited by user)
        private string sheetName;
        public string SheetName
        {
            get { return sheetName; }
            set { sheetName = value; }
        }

        // Table title
        private string title;
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        // Column headers
        private List<string> headers = new List<string>();
        public List<string> Headers
        {
            get { return headers; }
            set { headers = value; }
        }

        // Rows as plain cell strings
        private List<List<string>> rows = new List<List<string>>();
        public List<List<string>> Rows
        {
            get { return rows; }
            set { rows = value; }
        }

        // Structured rows
        private List<TableRow> structuredRows = new List<TableRow>();
        public List<TableRow> StructuredRows
        {
            get { return structuredRows; }
            set { structuredRows = value; }
        }

        // Whether the sheet has a hidden ID column
        private bool hasHiddenIdColumn = true;
        /// <summary>
        /// Defaults to true, so a sheet carries the hidden ID column unless a caller clears this
        /// flag.
        /// </summary>
        public bool HasHiddenIdColumn
        {
            get { return hasHiddenIdColumn; }
            set { hasHiddenIdColumn = value; }
        }

        // Sheet direction: RTL = right to left, LTR = left to right
        private bool isRightToLeft = false;
        public bool IsRightToLeft
        {
            get { return isRightToLeft; }
            set { isRightToLeft = value; }
        }
    }
}
