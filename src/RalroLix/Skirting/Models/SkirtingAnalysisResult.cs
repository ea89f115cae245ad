/*
 * Counts, names, warnings and log lines of a skirting scan or creation run. ToReportString lays
 * them out as the text shown in the window's report box.
 */
using System.Collections.Generic;
using System.Text;

namespace RalroLix.Skirting.Models
{
    public class SkirtingAnalysisResult
    {
        public int RoomsFound { get; set; }
        public int ExistingSkirtingFound { get; set; }
        public int WillBeCreated { get; set; }
        public int WillBeReplaced { get; set; }
        public string SelectedTypeName { get; set; } = string.Empty;
        public string ProfileName { get; set; } = string.Empty;
        public string MaterialName { get; set; } = string.Empty;
        public List<string> Warnings { get; } = new List<string>();
        public List<string> DiagnosticLogs { get; } = new List<string>();

        public string ToReportString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Skirting report");
            sb.AppendLine("Rooms found: " + RoomsFound);
            sb.AppendLine("Skirting type: " + SelectedTypeName);
            sb.AppendLine("Profile: " + ProfileName);
            sb.AppendLine("Material: " + MaterialName);
            sb.AppendLine("Existing skirting found: " + ExistingSkirtingFound);
            sb.AppendLine("Skirting to create: " + WillBeCreated);
            sb.AppendLine("Skirting to replace: " + WillBeReplaced);
            if (Warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Warnings:");
                foreach (string w in Warnings) sb.AppendLine(" - " + w);
            }
            if (DiagnosticLogs.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Details:");
                foreach (string l in DiagnosticLogs) sb.AppendLine(l);
            }
            return sb.ToString();
        }
    }
}
