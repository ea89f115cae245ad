/*
 * One request from the Schedule Sync window to its external event handler: which action to run,
 * on which schedules, with which output and styling choices, and the callback that receives the
 * result once Revit has run the handler.
 */
using System;
using System.Collections.Generic;

namespace RalroLix.Publish.ScheduleSync.Models
{
    public enum ExportAction
    {
        Export,
        SyncToExcel,
        SyncFromExcel,
        RefreshSchedules
    }

    public class ExportRequest
    {
        public ExportAction Action { get; set; }
        public List<ScheduleItemModel> TargetSchedules { get; set; } = new List<ScheduleItemModel>();
        public string OutputDirectory { get; set; }
        public string CustomFileName { get; set; }
        public bool CombinedWorkbook { get; set; } = true;
        public ExcelStylingPreset Preset { get; set; }
        public bool ZebraStriping { get; set; } = true;
        public bool AutoFitColumns { get; set; } = true;
        public bool ShowHorizontalGridlines { get; set; } = true;
        public bool ShowVerticalGridlines { get; set; } = true;
        public ExcelTableAlignment Alignment { get; set; } = ExcelTableAlignment.Auto;
        public Action<ScheduleSyncResult> OnCompleted { get; set; }
    }
}
