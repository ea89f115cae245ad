/*
 * Runs the Smart Match palette's requests on Revit's API thread. The palette sets Action and
 * raises the external event; Revit then calls Execute, which hands the request to the matching
 * SmartMatchCommands entry with the palette's view model. Action is reset after every run, and an
 * error becomes the palette's status text instead of reaching Revit.
 */
using System;
using Autodesk.Revit.UI;
using RalroLix.Modify.SmartMatch.Models;
using RalroLix.Modify.SmartMatch.ViewModels;

namespace ScheduleExport
{
    public class SmartMatchEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Set by the view model's constructor.
        /// </summary>
        public SmartMatchViewModel ViewModel { get; set; }

        public ExternalActionKind Action { get; set; } = ExternalActionKind.None;

        public void Execute(UIApplication app)
        {
            try
            {
                if (ViewModel == null) return;

                switch (Action)
                {
                    case ExternalActionKind.PickSource:
                        SmartMatchCommands.PickSourceFromSelection(app, ViewModel);
                        break;
                    case ExternalActionKind.StartMatchMode:
                        SmartMatchCommands.ApplyMatch(app, ViewModel);
                        break;
                    case ExternalActionKind.PickAndMatch:
                        SmartMatchCommands.PickSourceThenApply(app, ViewModel);
                        break;
                    case ExternalActionKind.MatchAllInView:
                        SmartMatchCommands.ApplyToSameCategoryInView(app, ViewModel);
                        break;
                }
            }
            catch (Exception ex)
            {
                if (ViewModel != null)
                    ViewModel.StatusMessage = "Smart Match failed: " + ex.Message;
            }
            finally
            {
                Action = ExternalActionKind.None;
            }
        }

        public string GetName() => "Smart Match";
    }
}
