/*
 * Opens the Smart Join window (modeless): checks for a document, then creates the handler, its
 * external event and the view model that raises it. No licence check stands on this path: the
 * handler changes the model as it is asked.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.SmartJoin.ViewModels;
using RalroLix.SmartJoin.Views;
using ScheduleExport;

namespace RalroLix.SmartJoin.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SmartJoinCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData?.Application?.ActiveUIDocument;
            if (uiDoc == null || uiDoc.Document == null)
            {
                message = "No active document.";
                return Autodesk.Revit.UI.Result.Failed;
            }

            var handler = new SmartJoinEventHandler();
            ExternalEvent exEvent = ExternalEvent.Create(handler);
            var viewModel = new SmartJoinViewModel(exEvent, handler);
            var window = new SmartJoinWindow(viewModel);
            RalroLix.Helpers.WindowIconHelper.ApplyIcon(window);
            window.Show();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
