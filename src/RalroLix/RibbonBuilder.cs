/*
 * The wall and modify panel of the add-in's ribbon tab, and the small helper that the three
 * readable-name ribbon builders share: create the panel (or reuse it when it exists) and add one
 * push button per command class, with icons from this assembly's embedded resources (none when
 * a resource is absent).
 */
using Autodesk.Revit.UI;

namespace RalroLix
{
    public static class RibbonBuilder
    {
        public static RibbonPanel BuildRibbonPanel(UIControlledApplication application, string tabName, string assemblyPath)
        {
            return AddPanel(application, tabName, "Walls & Modify", assemblyPath,
                ("WallJoin", "Join\nWalls", "RalroLix.Commands.WallJoinCommand", "Join walls by type groups"),
                ("WallHeight", "Wall\nHeight", "RalroLix.Commands.WallHeightCommand", "Raise walls to the element above"),
                ("WallFinish", "Finish\nWalls", "RalroLix.Commands.WallFinishCommand", "Finish walls along room boundaries"),
                ("SmartJoin", "Smart\nJoin", "RalroLix.SmartJoin.Commands.SmartJoinCommand", "Join and unjoin elements by category priority"),
                ("LayerSplit", "Split\nLayers", "RalroLix.Modules.WallSplit.LayerSplit.Commands.LayerSplitCommand", "Split compound walls into layer walls"),
                ("SplitWalls", "Split Under\nBeams", "RalroLix.Modify.SplitWalls.Commands.SplitWallsCommand", "Split walls under beams"),
                ("CopyCrop", "Copy\nCrop", "RalroLix.Modify.CopyCrop.Commands.CopyCropCommand", "Copy a crop region to other views"),
                ("SmartCenter", "Smart\nCenter", "RalroLix.Modify.SmartCenter.Commands.SmartCenterCommand", "Space elements evenly"),
                ("SmartMatch", "Smart\nMatch", "RalroLix.Modify.SmartMatch.Commands.SmartMatchCommand", "Match properties from a source element"),
                ("Skirting", "Skirting", "RalroLix.Skirting.Commands.SkirtingCommand", "Skirting along room boundaries"));
        }

        internal static RibbonPanel AddPanel(UIControlledApplication application, string tabName, string panelName, string assemblyPath,
            params (string Name, string Text, string ClassName, string ToolTip)[] buttons)
        {
            if (application == null) return null;

            RibbonPanel panel = null;
            try
            {
                panel = application.CreateRibbonPanel(tabName, panelName);
            }
            catch
            {
                foreach (var p in application.GetRibbonPanels(tabName))
                {
                    if (p.Name == panelName) { panel = p; break; }
                }
            }
            if (panel == null) return null;

            foreach (var b in buttons)
            {
                panel.AddItem(new PushButtonData(b.Name, b.Text, assemblyPath, b.ClassName)
                {
                    ToolTip = b.ToolTip,
                    LargeImage = App.FamilyAnalysis.RibbonPanelBuilder.LoadEmbeddedBitmap("RalroLix.Resources." + b.Name + "32.png"),
                    Image = App.FamilyAnalysis.RibbonPanelBuilder.LoadEmbeddedBitmap("RalroLix.Resources." + b.Name + "16.png"),
                });
            }
            return panel;
        }
    }
}
