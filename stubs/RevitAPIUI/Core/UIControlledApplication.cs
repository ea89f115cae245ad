// Stand-in for Revit's API (RevitAPIUI.dll), written here from the add-in's calls: not Revit.
namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
    }
}
