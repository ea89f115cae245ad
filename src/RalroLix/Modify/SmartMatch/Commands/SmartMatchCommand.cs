/*
 * Entry point of Smart Match: opens the modeless palette, bound to a SmartMatchViewModel whose
 * Revit work runs through a SmartMatchEventHandler and its ExternalEvent. A second run while the
 * palette is open brings that palette to the front instead of opening another.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Modify.SmartMatch.ViewModels;
using RalroLix.Modify.SmartMatch.Views;
using ScheduleExport;

namespace RalroLix.Modify.SmartMatch.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SmartMatchCommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            if (uiApp?.ActiveUIDocument?.Document == null)
            {
                message = "No active document.";
                return Autodesk.Revit.UI.Result.Failed;
            }

            if (WindowOwnerScope.Palette != null)
            {
                WindowOwnerScope.Palette.Activate();
                return Autodesk.Revit.UI.Result.Succeeded;
            }

            SmartMatchEventHandler handler = new SmartMatchEventHandler();
            ExternalEvent exEvent = ExternalEvent.Create(handler);
            SmartMatchViewModel viewModel = new SmartMatchViewModel(exEvent, handler);

            SmartMatchWindow window = new SmartMatchWindow(viewModel);
            new WindowInteropHelper(window) { Owner = uiApp.MainWindowHandle };
            window.Closed += (s, e) =>
            {
                WindowOwnerScope.Palette = null;
                exEvent.Dispose();
            };
            WindowOwnerScope.Palette = window;
            window.Show();
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
