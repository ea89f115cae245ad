// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Framing members get the Mark and Comments instance parameters every Revit model instance has.
namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        internal protected override void OnAdded()
        {
            base.OnAdded();
            if (StructuralType != Autodesk.Revit.DB.Structure.StructuralType.Beam) return;
            if (get_Parameter(BuiltInParameter.ALL_MODEL_MARK) == null)
                AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, string.Empty, false, "Mark");
            if (get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) == null)
                AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, string.Empty, false, "Comments");
        }
    }
}
