/*
 * Runs the lintels window's requests on Revit's API thread: the schedule preview and run asked by
 * LintelsSchedulesViewModel, and the lintel preview and creation over openings asked by the
 * window's creation panel. Results go back through the callbacks; Execute then clears the action.
 */
using System;
using App.Health.Rules;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Lintels.Models;

namespace ScheduleExport
{
    /// <summary>
    /// Selects which creator call Execute makes; None, or any value without a case in the switch,
    /// makes Execute do nothing.
    /// </summary>
    public enum LintelAction
    {
        None,
        AnalyzeSchedules,
        ExecuteSchedule,
        AnalyzeLintels,
        CreateLintels
    }

    public class LintelEventHandler : IExternalEventHandler
    {
        private readonly LintelsCreator _creator;

        /// <summary>
        /// When no creator is passed, a default LintelsCreator is built, so callers can supply
        /// their own instance instead.
        /// </summary>
        public LintelEventHandler(LintelsCreator creator = null)
        {
            _creator = creator ?? new LintelsCreator();
        }

        public LintelAction CurrentAction { get; set; }
        public LintelScheduleSettingsModel ScheduleSettings { get; set; }
        public LintelSettingsModel CreationSettings { get; set; }

        /// <summary>
        /// Each callback is null-checked when invoked, so if one is unset the creator still runs
        /// but its result is dropped.
        /// </summary>
        public Action<LintelScheduleExecutionResult> OnScheduleResult { get; set; }
        public Action<LintelScheduleAnalysisResult> OnScheduleAnalysisResult { get; set; }
        public Action<LintelExecutionResult> OnCreationResult { get; set; }

        public void Execute(UIApplication app)
        {
            // The action is read and reset before any work, so raising the event again without
            // setting a new action does nothing, and an action set from inside a callback is kept
            // for the next run.
            LintelAction action = CurrentAction;
            CurrentAction = LintelAction.None;

            // With no app or no active document, null uiDoc and doc are handed to the creator
            // unchanged.
            UIDocument uiDoc = app?.ActiveUIDocument;
            Document doc = uiDoc?.Document;

            switch (action)
            {
                case LintelAction.AnalyzeSchedules:
                    OnScheduleAnalysisResult?.Invoke(_creator.AnalyzeLintelSchedule(doc, uiDoc, ScheduleSettings));
                    break;
                case LintelAction.ExecuteSchedule:
                    OnScheduleResult?.Invoke(_creator.CreateLintelSchedule(doc, uiDoc, ScheduleSettings));
                    break;
                // The AnalyzeLintels and CreateLintels cases differ only in which creator method
                // they call; both report through OnCreationResult.
                case LintelAction.AnalyzeLintels:
                    OnCreationResult?.Invoke(_creator.CreateLintels(doc, uiDoc, CreationSettings));
                    break;
                case LintelAction.CreateLintels:
                    OnCreationResult?.Invoke(_creator.CreateLintelsWithBeamType(doc, uiDoc, CreationSettings));
                    break;
            }
        }

        public string GetName() => "RalroLix Lintels";
    }
}
