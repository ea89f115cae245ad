/*
 * Carries out the wall-finish panel's requests in Revit's API context. The view model stores an
 * Action, and usually itself, then raises the event, and Execute dispatches on that Action. The
 * finally block always resets Action to None and fires ExecutionCompleted, so the panel leaves its
 * busy state even after an error or an empty run.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.WallFinish.ViewModels;

namespace Licensing
{
    public class WallJobDispatcher : IExternalEventHandler
    {
        public WallJobAction Action { get; set; } = WallJobAction.None;
        public WallFinishViewModel ViewModel { get; set; }

        public event Action ExecutionCompleted;

        public void Execute(UIApplication app)
        {
            try
            {
                // The finally block still runs after this return, so ExecutionCompleted fires even
                // when there is nothing to do.
                if (Action == WallJobAction.None) return;

                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc.Document;

                switch (Action)
                {
                    case WallJobAction.RefreshData:
                        WallFinishService.PopulateFromDocument(doc, ViewModel);
                        break;

                    case WallJobAction.Analyze:
                        WallFinishService.UpdatePreview(uidoc, ViewModel);
                        break;

                    case WallJobAction.Generate:
                        // Only Generate changes the model, and only Generate checks the license.
                        // Refresh, Analyze, Undo and Redo run without it.
                        LicenseGuard2.EnsureLicensed();

                        WallFinishService.ApplyFinishes(uidoc, ViewModel);
                        break;

                    case WallJobAction.RevitUndo:
                        // PostCommand only queues Revit's own Undo to run after this handler
                        // returns, so it acts on the document's most recent transaction.
                        uidoc.Application.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Undo));
                        break;

                    case WallJobAction.RevitRedo:
                        uidoc.Application.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Redo));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors appear only when a view model has been assigned. Otherwise they are
                // dropped silently.
                if (ViewModel != null)
                {
                    ViewModel.ResultText = Resources2.Messages.ErrorPrefix() + ex.Message;
                }
            }
            finally
            {
                Action = WallJobAction.None;
                ExecutionCompleted?.Invoke();
            }
        }

        public string GetName()
        {
            return Resources2.Messages.WallJobDispatcherName();
        }
    }
}
