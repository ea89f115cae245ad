// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
namespace Autodesk.Revit.DB
{
    public partial class FamilySymbol
    {
        /// <summary>A family's types go with it when the family is deleted.</summary>
        internal protected override bool DependsOn(ElementId id) => base.DependsOn(id) || (Family?.Id != null && Family.Id == id);
    }

    public static partial class LabelUtils
    {
        /// <summary>The spec's name, capitalised: "autodesk.spec.aec:length-2.0.0" gives "Length".</summary>
        public static string GetLabelForSpec(ForgeTypeId specTypeId) => GetLabelForUnit(specTypeId);
    }
}
