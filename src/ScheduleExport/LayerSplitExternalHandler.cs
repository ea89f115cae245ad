/*
 * Runs one queued layer-split request inside the host's API context. The view model sets Action
 * and raises the external event. Execute then reads settings and preview layers back from the view
 * model, calls the analyze, split or join helpers, and passes each result to the matching display
 * method. Whatever happens, Action returns to Non and ExecutionCompleted fires, so the panel
 * learns when every run has ended.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Licensing;
using Resources2;
using RalroLix.Modules.WallSplit.LayerSplit.ViewModels;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace ScheduleExport
{
    /// <summary>
    /// External event handler for Revit API operations
    /// เพิ่ม: ExecutionCompleted event + Action reset
    /// เพื่อให้ ViewModel รู้ว่าปุ่มไหน Execute เสร็จแล้ว และข้ามผ่าน ExternalEvent.IsPending
    /// แก้ปัญหาปุ่มรอบที่ 2 กดไม่ได้ หลัง handler execute เสร็จ
    /// </summary>
    public class LayerSplitExternalHandler : IExternalEventHandler
    {
        /// <summary>
        /// This is the single pending-request slot. Execute consumes it and always resets it to Non
        /// in finally, so a request runs at most once per raise.
        /// </summary>
        public HandlerAction Action { get; set; } = HandlerAction.Non;
        public LayerSplitViewModel? ViewModel { get; set; }

        // (จุดที่ 3) Event แจ้ง ViewModel เมื่อ Execute เสร็จ
        public event Action? ExecutionCompleted;

        public void Execute(UIApplication app)
        {
            try
            {
                // Returning here still runs finally. Action is reset and ExecutionCompleted fires
                // even when no request or view model was set.
                if (Action == HandlerAction.Non || ViewModel == null)
                    return;

                // A failed check ends the run silently. No result is displayed, but finally still
                // signals completion.
                if (!LicenseGuard2.VerifyLicense())
                    return;

                UIDocument uiDoc = app.ActiveUIDocument;
                Autodesk.Revit.DB.Document doc = uiDoc.Document;

                // Get settings and preview layers
                var settings = ViewModel.BuildSettings();
                List<LayerInfo> previewLayers = ViewModel.GetPreviewLayers();

                switch (Action)
                {
                    case HandlerAction.Analyze:
                        // Analyze / Scan Layers
                        var analyzeResult = WallSplitHelper.SplitCandidateWalls(doc, uiDoc, settings, previewLayers);
                        ViewModel.DisplayAnalyzeResult(analyzeResult);
                        break;

                    case HandlerAction.Split:
                        // Split Wall Layers
                        var splitResult = WallSplitHelper.SplitWallsInTransaction(doc, uiDoc, settings, previewLayers);

                        // Joining follows a split only when the split reported no errors and
                        // JoinGeneratedWalls is on. In every other case only the split result is
                        // shown.
                        if (splitResult.Errors.Count == 0 && settings.JoinGeneratedWalls)
                        {
                            var joinAfterSplit = WallSplitHelper.JoinIntersectingWalls(doc, uiDoc, settings);
                            ViewModel.DisplayCombinedSplitAndJoinResult(splitResult, joinAfterSplit);
                        }
                        else
                        {
                            ViewModel.DisplaySplitResult(splitResult);
                        }
                        break;

                    case HandlerAction.JoinByPriority:
                        // Join walls by priority
                        var joinResult = WallSplitHelper.JoinIntersectingWalls(doc, uiDoc, settings);
                        ViewModel.DisplayJoinByPriorityResult(joinResult);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed rather than rethrown. The panel instead gets a
                // resource prefix plus the message in ResultText, and IsProcessing is cleared so
                // the UI stops waiting.
                if (ViewModel != null)
                {
                    ViewModel.ResultText = Messages.ftv() + ex.Message;
                    ViewModel.IsProcessing = false;
                }
            }
            finally
            {
                // (จุดที่ 4) รีเซ็ต Action และแจ้งให้ ViewModel รู้ว่าเสร็จแล้ว
                // เพื่อให้ปุ่มกดต่อได้ทันที ไม่ต้องรอ ExternalEvent.IsPending เป็น false
                Action = HandlerAction.Non;
                // Listeners run synchronously on the thread that called Execute, before Execute
                // returns to the host.
                ExecutionCompleted?.Invoke();
            }
        }

        public string GetName()
        {
            return Messages.hav();
        }
    }
}
