/*
 * Reads the skirting window's pick lists from the document (wall sweep types with their profile
 * and material, profile family types, materials) and writes a chosen profile and material back
 * into a sweep type. A sweep type keeps its profile in SWEEP_PROFILE or WALL_PROFILE_PARAM and its
 * material in MATERIAL_ID_PARAM or WALL_MATERIAL_PARAM, the parameters the two analyzers read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Skirting.Models;

namespace RalroLix.Skirting.Helpers
{
    public static class SkirtingDataService
    {
        public static IEnumerable<SkirtingTypeItem> GetSkirtingTypes(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Cornices)
                .WhereElementIsElementType()
                .Cast<ElementType>()
                .OrderBy(t => t.Name)
                .Select(t =>
                {
                    ElementId profileId = ReadId(t, BuiltInParameter.SWEEP_PROFILE, BuiltInParameter.WALL_PROFILE_PARAM);
                    ElementId materialId = ReadId(t, BuiltInParameter.MATERIAL_ID_PARAM, BuiltInParameter.WALL_MATERIAL_PARAM);
                    return new SkirtingTypeItem
                    {
                        Id = t.Id,
                        Name = t.Name,
                        ProfileId = profileId,
                        ProfileName = doc.GetElement(profileId)?.Name ?? string.Empty,
                        MaterialId = materialId,
                        MaterialName = doc.GetElement(materialId)?.Name ?? string.Empty
                    };
                })
                .ToList();
        }

        public static IEnumerable<ProfileItem> GetProfiles(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ProfileFamilies)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Select(s => new ProfileItem { Id = s.Id, Name = s.FamilyName + " : " + s.Name })
                .OrderBy(p => p.Name)
                .ToList();
        }

        public static IEnumerable<MaterialItem> GetMaterials(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .Select(m => new MaterialItem { Id = m.Id, Name = m.Name })
                .OrderBy(m => m.Name)
                .ToList();
        }

        /// <summary>
        /// Writes the profile and material into the sweep type in its own transaction. Returns false
        /// when the type is missing or nothing could be written.
        /// </summary>
        public static bool ApplyTypeParameters(Document doc, ElementId typeId, ElementId profileId, ElementId materialId)
        {
            if (doc == null || !(doc.GetElement(typeId) is ElementType type)) return false;

            using (Transaction tx = new Transaction(doc, "Update Skirting Type"))
            {
                try
                {
                    tx.Start();
                    int written = Write(type, profileId, BuiltInParameter.SWEEP_PROFILE, BuiltInParameter.WALL_PROFILE_PARAM)
                                + Write(type, materialId, BuiltInParameter.MATERIAL_ID_PARAM, BuiltInParameter.WALL_MATERIAL_PARAM);
                    if (written == 0)
                    {
                        tx.RollBack();
                        return false;
                    }
                    tx.Commit();
                    return true;
                }
                catch (Exception)
                {
                    if (tx.HasStarted()) tx.RollBack();
                    return false;
                }
            }
        }

        private static ElementId ReadId(Element e, params BuiltInParameter[] ids)
        {
            foreach (BuiltInParameter bip in ids)
            {
                Parameter p = e.get_Parameter(bip);
                if (p != null && p.HasValue) return p.AsElementId();
            }
            return ElementId.InvalidElementId;
        }

        private static int Write(Element e, ElementId value, params BuiltInParameter[] ids)
        {
            int written = 0;
            foreach (BuiltInParameter bip in ids)
            {
                Parameter p = e.get_Parameter(bip);
                if (p != null && !p.IsReadOnly && p.Set(value ?? ElementId.InvalidElementId)) written++;
            }
            return written;
        }
    }
}
