/*
 * The lintels panel of the add-in's ribbon tab.
 */
using Autodesk.Revit.UI;

namespace App.FamilyAnalysis
{
    public static class FamilyAnalysisRibbon
    {
        public static RibbonPanel AddPanel(UIControlledApplication application, string tabName, string assemblyPath)
        {
            return RalroLix.RibbonBuilder.AddPanel(application, tabName, "Lintels", assemblyPath,
                ("Lintels", "Lintels", "RalroLix.Lintels.Commands.LintelsCommand", "Lintels over openings and lintel schedules"));
        }
    }
}
