/*
 * Holds one cell's numeric state and display settings with no logic between them, so IsNumeric
 * does not guard Value, and FormatCode is not derived from Unit or Decimals.
 */
using System;
using Resources2;

namespace ScheduleExport
{
    /// <summary>
    /// Captures display formatting metadata for a single cell value:
    /// whether it is a number, the display unit, and decimal places.
    /// </summary>
    public class CellValue
    {
        /// <summary>True when the cell contains a numeric value.</summary>
        private bool isNumeric;
        public bool IsNumeric
        {
            get { return isNumeric; }
            set { isNumeric = value; }
        }

        /// <summary>The numeric value.</summary>
        private double value;
        public double Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>Short display unit string.</summary>
        private string unit = Messages.fft();
        /// <summary>
        /// Unit and FormatCode start as the value of Messages.fft() rather than null.
        /// </summary>
        public string Unit
        {
            get { return unit; }
            set { unit = value; }
        }

        /// <summary>Decimal places.</summary>
        private int decimals = 0;
        /// <summary>
        /// Zero by default, and nothing here rejects a negative count.
        /// </summary>
        public int Decimals
        {
            get { return decimals; }
            set { decimals = value; }
        }

        /// <summary>
        /// Spreadsheet number format code.
        /// </summary>
        private string formatCode = Messages.fft();
        public string FormatCode
        {
            get { return formatCode; }
            set { formatCode = value; }
        }
    }
}
