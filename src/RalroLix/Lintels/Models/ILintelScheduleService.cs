/*
 * The schedule work the lintels window asks for: existing schedule names, a preview of what a run
 * would cover, and the run itself. LintelsCreator implements it.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalroLix.Lintels.Models
{
    public interface ILintelScheduleService
    {
        List<string> GetScheduleNames(Document doc);
        LintelScheduleAnalysisResult AnalyzeLintelSchedule(Document doc, UIDocument uiDoc, LintelScheduleSettingsModel settings);
        LintelScheduleExecutionResult CreateLintelSchedule(Document doc, UIDocument uiDoc, LintelScheduleSettingsModel settings);
    }
}
