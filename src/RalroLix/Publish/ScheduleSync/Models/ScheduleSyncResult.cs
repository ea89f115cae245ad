/*
 * What one Schedule Sync run reports back to the window: success, a status message, the file or
 * folder written, counts and per-schedule details, and for a refresh the new schedule list.
 */
using System.Collections.Generic;

namespace RalroLix.Publish.ScheduleSync.Models
{
    public class ScheduleSyncResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public string OutputFilePath { get; set; }
        public int ExportedSchedulesCount { get; set; }
        public int UpdatedElementsCount { get; set; }
        public int ReadOnlySkippedCount { get; set; }
        public List<string> Details { get; set; } = new List<string>();
        public List<ScheduleItemModel> FreshSchedules { get; set; }
    }
}
