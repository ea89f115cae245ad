/*
 * The publish panel of the add-in's ribbon tab: batch export, schedule sync and the MCP server.
 */
using Autodesk.Revit.UI;

namespace ScheduleExport
{
    public static class ScheduleExportRibbon
    {
        public static RibbonPanel AddPanel(UIControlledApplication application, string tabName, string assemblyPath)
        {
            return RalroLix.RibbonBuilder.AddPanel(application, tabName, "Publish", assemblyPath,
                ("Publish", "Publish", "RalroLix.Publish.Commands.PublishCommand", "Export sheets and views in batch"),
                ("ScheduleSync", "Schedule\nSync", "RalroLix.Publish.ScheduleSync.Commands.ScheduleSyncCommand", "Export schedules to Excel and push edits back"),
                ("McpServer", "MCP\nServer", "RalroLix.MCP.Commands.McpServerCommand", "The embedded MCP server"));
        }
    }
}
