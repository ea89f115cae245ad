/*
 * Results of a lintel creation run: one item per collected opening, the totals LintelReportBuilder
 * prints, and the execution result handed back to the window.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalroLix.Lintels.Models
{
    public class LintelCreationItemResult
    {
        public ElementId OpeningId { get; set; } = ElementId.InvalidElementId;
        public ElementId CreatedLintelId { get; set; }
        public ElementId HostWallId { get; set; }
        public string OpeningName { get; set; } = string.Empty;
        public string BeamTypeName { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public bool Success { get; set; }
        public bool SkippedExisting { get; set; }
        public bool SkippedInvalid { get; set; }
        /// <summary>Lintel length in project units (the name is historical).</summary>
        public double TotalLengthMm { get; set; }
    }

    public class LintelCreationResult
    {
        public int TotalOpeningsFound { get; set; }
        public int TotalLintelsCreated { get; set; }
        public int TotalSkippedExisting { get; set; }
        public int TotalSkippedInvalid { get; set; }
        public long ExecutionTimeMs { get; set; }
        public List<LintelCreationItemResult> ItemResults { get; } = new List<LintelCreationItemResult>();
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> LogMessages { get; } = new List<string>();
    }

    /// <summary>
    /// Success starts true: the creation paths set it false on failure only.
    /// </summary>
    public class LintelExecutionResult
    {
        public bool Success { get; set; } = true;
        public int CreatedLintelsCount { get; set; }
        public int SkippedOpeningsCount { get; set; }
        public List<string> Errors { get; } = new List<string>();
        public List<string> LogMessages { get; } = new List<string>();
    }
}
