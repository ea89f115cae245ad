// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Units GetUnits() => Units;
        public Units Units { get; set; } = new Units();
    }

    public partial class Units
    {
    }
}
