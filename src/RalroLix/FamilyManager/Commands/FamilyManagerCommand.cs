/*
 * Opens the Family Manager: a modeless window over FamilyManagerViewModel. The window's Revit work
 * (load, place, open, batch load and the project actions) runs through one ExternalEvent, created
 * here in the API context: the view model queues a request and raises the event, and Revit runs the
 * queued requests when it is ready (RevitRequestHandler).
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.FamilyManager.ViewModels;
using RalroLix.FamilyManager.Views;

namespace RalroLix.FamilyManager.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FamilyManagerCommand : IExternalCommand
    {
        /// <summary>The open window, so that a second click brings it forward instead of opening another.</summary>
        private static FamilyManagerWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (_window != null)
            {
                _window.Activate();
                return Result.Succeeded;
            }

            var handler = new RevitRequestHandler();
            var externalEvent = ExternalEvent.Create(handler);
            var viewModel = new FamilyManagerViewModel(request =>
            {
                handler.Enqueue(request);
                externalEvent.Raise();
            });

            _window = new FamilyManagerWindow(viewModel);
            _window.Closed += (s, e) =>
            {
                _window = null;
                externalEvent.Dispose();
            };
            _window.Show();
            return Result.Succeeded;
        }
    }

    /// <summary>Runs the Family Manager's queued Revit requests in the API context.</summary>
    public class RevitRequestHandler : IExternalEventHandler
    {
        private readonly ConcurrentQueue<Action<UIApplication>> _requests = new ConcurrentQueue<Action<UIApplication>>();

        public void Enqueue(Action<UIApplication> request) => _requests.Enqueue(request);

        public void Execute(UIApplication app)
        {
            while (_requests.TryDequeue(out var request))
            {
                try
                {
                    request(app);
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Family Manager", ex.Message);
                }
            }
        }

        public string GetName() => "RalroLix Family Manager";
    }
}
