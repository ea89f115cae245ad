/*
 * Runs one Schedule Sync request when Revit raises the external event this handler backs. The
 * window hands the request over with SetRequest and then raises the event; Execute runs later on
 * Revit's API thread, sends the action to ScheduleExporter and passes the result to the request's
 * OnCompleted. Only one request is held: a newer one replaces a request not yet run.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Publish.ScheduleSync.Models;

namespace ScheduleExport
{
    public class ScheduleExportHandler : IExternalEventHandler
    {
        private ExportRequest _request;

        public void SetRequest(ExportRequest request)
        {
            _request = request;
        }

        public void Execute(UIApplication app)
        {
            ExportRequest request = _request;
            _request = null;
            if (request == null) return;

            var result = new ScheduleSyncResult();
            try
            {
                Document doc = app?.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    result.Success = false;
                    result.Message = "No active document.";
                }
                else
                {
                    List<ScheduleItemModel> targets = request.TargetSchedules ?? new List<ScheduleItemModel>();
                    switch (request.Action)
                    {
                        case ExportAction.Export:
                            result = ScheduleExporter.ExportSchedules(doc, targets, request.OutputDirectory, request.CustomFileName,
                                request.CombinedWorkbook, request.Preset, request.ZebraStriping, request.AutoFitColumns,
                                request.ShowHorizontalGridlines, request.ShowVerticalGridlines, request.Alignment);
                            break;
                        case ExportAction.SyncToExcel:
                            result = ScheduleExporter.SyncLinkedFiles(doc, targets, request.Preset, request.ZebraStriping,
                                request.AutoFitColumns, request.ShowHorizontalGridlines, request.ShowVerticalGridlines, request.Alignment);
                            break;
                        case ExportAction.SyncFromExcel:
                            result = ScheduleExporter.SyncParameters(doc, targets);
                            break;
                        case ExportAction.RefreshSchedules:
                            result.FreshSchedules = ScheduleExporter.GetScheduleItems(doc);
                            result.Success = true;
                            result.Message = $"Found {result.FreshSchedules.Count} schedules.";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The window waits for OnCompleted to leave its busy state, so a failure is reported
                // through the result too.
                result = new ScheduleSyncResult { Success = false, Message = "Schedule Sync failed: " + ex.Message };
                TaskDialog.Show("Schedule Sync Error", ex.Message);
            }

            request.OnCompleted?.Invoke(result);
        }

        public string GetName()
        {
            return "RalroLix_ScheduleSync_ExternalEvent";
        }
    }
}
