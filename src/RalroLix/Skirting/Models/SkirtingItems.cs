/*
 * Dropdown items of the skirting window: sweep types with their current profile and material,
 * profile family types and materials.
 */
using Autodesk.Revit.DB;

namespace RalroLix.Skirting.Models
{
    public class SkirtingTypeItem
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Name { get; set; } = string.Empty;
        public ElementId ProfileId { get; set; } = ElementId.InvalidElementId;
        public string ProfileName { get; set; } = string.Empty;
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public string MaterialName { get; set; } = string.Empty;
        public override string ToString() => Name;
    }

    public class ProfileItem
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Name { get; set; } = string.Empty;
        public override string ToString() => Name;
    }

    public class MaterialItem
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Name { get; set; } = string.Empty;
        public override string ToString() => Name;
    }
}
