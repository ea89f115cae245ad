/*
 * Runs requests from the skirting window on Revit's API thread. The UI sets Action and ViewModel
 * and raises the external event, and Revit later calls Execute, which hands the active document to
 * the matching view-model method. Execute always clears Action and fires ExecutionCompleted, so
 * each raise runs at most one request and listeners always learn that it ended.
 */
using System;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Licensing;
using RalroLix.Skirting.ViewModels;

namespace ScheduleExport
{
    public class SkirtingExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Set before raising; Execute reads it once and then resets it to None.
        /// </summary>
        private ExternalRequestKind requestKind; // Target action
        private RalroLix.Skirting.ViewModels.SkirtingViewModel viewModel;

        public ExternalRequestKind Action
        {
            get => requestKind;
            set => requestKind = value;
        }

        public RalroLix.Skirting.ViewModels.SkirtingViewModel ViewModel
        {
            get => viewModel;
            set => viewModel = value;
        }

        /// <summary>
        /// Raised after every execution of the handler.
        /// </summary>
        public event System.Action ExecutionCompleted;

        /// <summary>
        /// Called by Revit UI Thread when revitEvent.Raise() is executed
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                // A raise with no pending request or no view model does nothing, though the
                // finally block still resets Action and signals completion.
                if (Action == ExternalRequestKind.None || ViewModel == null)
                    return;

                UIDocument? uiDoc = app.ActiveUIDocument;
                Document? doc = uiDoc?.Document;
                if (doc == null) return;

                switch (Action)
                {
                    case ExternalRequestKind.RefreshData:
                        ViewModel.ExecuteRefreshData(doc);
                        break;
                    case ExternalRequestKind.SelectRooms:
                        // uiDoc cannot be null here, because doc was read from it and checked.
                        ViewModel.ExecuteSelectRooms(uiDoc!);
                        break;
                    case ExternalRequestKind.UpdateType:
                        ViewModel.ExecuteUpdateType(doc);
                        break;
                    case ExternalRequestKind.Analyze:
                        ViewModel.ExecuteAnalyze(uiDoc!);
                        break;
                    case ExternalRequestKind.CreateSkirting:
                        // The license check runs before creation. If it throws, the catch below
                        // puts the message into the status text and nothing is created.
                        LicenseGuard2.EnsureLicensed();
                        ViewModel.ExecuteCreateSkirting(uiDoc!);
                        break;
                }
            }
            catch (Exception ex)
            {
                if (ViewModel != null)
                {
                    // Errors from any request end up as status text instead of escaping to Revit.
                    ViewModel.StatusMessage = Resources2.Messages.ftv() + ex.Message;
                }
            }
            finally
            {
                // Reset state so the handler can be cleanly recycled
                Action = ExternalRequestKind.None;

                // Subscribers run on Revit's thread, after Action is already None, so they can
                // queue the next request.
                ExecutionCompleted?.Invoke();
            }
        }

        /// <summary>
        /// Revit uses this name to identify the handler.
        /// </summary>
        public string GetName() => Resources2.Messages.gay();
    }
}
