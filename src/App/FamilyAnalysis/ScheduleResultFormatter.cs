/*
 * Turns the lintel schedule preview and run results into the text shown in the lintels window.
 */
using System.Text;
using RalroLix.Lintels.Models;

namespace App.FamilyAnalysis
{
    public static class ScheduleResultFormatter
    {
        public static string BuildSummary(LintelScheduleAnalysisResult analysis, LintelScheduleSettingsModel settings)
        {
            if (analysis == null) return "No analysis result.";
            var sb = new StringBuilder();
            sb.AppendLine("Lintel schedule analysis");
            if (settings != null)
            {
                sb.AppendLine("Scope: " + settings.Scope);
                sb.AppendLine(settings.Mode == LintelScheduleMode.CreateNew
                    ? "Mode: create new schedule \"" + settings.NewScheduleName + "\""
                    : "Mode: update schedule \"" + settings.SelectedExistingSchedule + "\"");
                sb.AppendLine("Fields: " + settings.SelectedFields.Count);
            }
            sb.AppendLine("Lintels found: " + analysis.TotalLintelsCount);
            sb.AppendLine("Existing schedules: " + analysis.ExistingSchedulesCount);
            sb.AppendLine("Estimated rows: " + analysis.EstimatedRows);
            AppendList(sb, "Warnings", analysis.Warnings);
            return sb.ToString();
        }

        public static string BuildSummary(LintelScheduleExecutionResult result)
        {
            if (result == null) return "No result.";
            var sb = new StringBuilder();
            sb.AppendLine(result.Success ? "Lintel schedule done: " + result.ScheduleName : "Lintel schedule failed.");
            sb.AppendLine("Lintels found: " + result.LintelsFound);
            sb.AppendLine("Fields added: " + result.FieldsAdded);
            sb.AppendLine("Rows: " + result.RowsAdded);
            sb.AppendLine("Time: " + result.ExecutionTimeMs + " ms");
            AppendList(sb, "Warnings", result.Warnings);
            AppendList(sb, "Errors", result.Errors);
            AppendList(sb, "Log", result.LogMessages);
            return sb.ToString();
        }

        private static void AppendList(StringBuilder sb, string title, System.Collections.Generic.List<string> items)
        {
            if (items == null || items.Count == 0) return;
            sb.AppendLine(title + ":");
            foreach (string item in items) sb.AppendLine(" - " + item);
        }
    }
}
