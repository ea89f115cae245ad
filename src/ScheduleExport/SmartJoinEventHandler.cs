/*
 * Carries out the Smart Join window's requests in Revit's API context. The view model sets Action
 * and raises the event; Execute reads the window's settings through the view model, runs the
 * matching JoinCalculator step and hands the result back to the view model for display. The finally block always resets Action and
 * fires ExecutionCompleted, so the window leaves its busy state even after an error.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.SmartJoin.Models;
using RalroLix.SmartJoin.ViewModels;

namespace ScheduleExport
{
    public enum SmartJoinAction
    {
        None,
        RefreshTypes,
        Analyze,
        Join,
        Unjoin
    }

    public class SmartJoinEventHandler : IExternalEventHandler
    {
        public SmartJoinAction Action { get; set; } = SmartJoinAction.None;
        public SmartJoinViewModel ViewModel { get; set; }

        public event Action ExecutionCompleted;

        public void Execute(UIApplication app)
        {
            try
            {
                if (Action == SmartJoinAction.None || ViewModel == null) return;

                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc.Document;
                SmartJoinSettings settings = ViewModel.BuildSettings();

                switch (Action)
                {
                    case SmartJoinAction.RefreshTypes:
                        JoinCalculator.RefreshCategoryTypes(doc, uidoc, settings, ViewModel.Categories);
                        ViewModel.DisplayRefreshResult();
                        break;

                    case SmartJoinAction.Analyze:
                        ViewModel.DisplayAnalyzeResult(JoinCalculator.AnalyzeJoins(doc, uidoc, settings));
                        break;

                    case SmartJoinAction.Join:
                        ViewModel.DisplayJoinResult(JoinCalculator.ExecuteJoins(doc, uidoc, settings));
                        break;

                    case SmartJoinAction.Unjoin:
                        ViewModel.DisplayUnjoinResult(JoinCalculator.ExecuteUnjoins(doc, uidoc, settings));
                        break;
                }
            }
            catch (Exception ex)
            {
                if (ViewModel != null)
                    ViewModel.ResultText = "Error: " + ex.Message;
            }
            finally
            {
                Action = SmartJoinAction.None;
                ExecutionCompleted?.Invoke();
            }
        }

        public string GetName()
        {
            return "RalroLix Smart Join";
        }
    }
}
