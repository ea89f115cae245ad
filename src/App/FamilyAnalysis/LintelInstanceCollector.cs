/*
 * Gathers the structural framing instances that the lintel schedule should cover. A first pass
 * picks candidates by scope. Scope can be the current selection, kept only when its category is
 * structural framing, or every framing instance in the active view, or every framing instance in
 * the project. A second pass drops candidates by the optional settings in a fixed order:
 * membership in the active view, the Rev X marker check, creation phase against view phase, and
 * orphaned host references. Failures in either pass are swallowed, so the method always returns a
 * list, possibly empty or partial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.Lintels.Models;

namespace App.FamilyAnalysis;

/// <summary>
/// Resuelve la lista de dinteles candidatos a partir del scope, la
/// vista activa y la seleccion del usuario.
/// </summary>
public static class LintelInstanceCollector
{
    public static List<FamilyInstance> CollectLintels(Document doc, UIDocument uidoc, LintelScheduleSettingsModel settings)
    {
        var resultado = new List<FamilyInstance>();
        // Missing document or settings give an empty list, never null.
        if (doc == null || settings == null) return resultado;

        var coleccion = new List<FamilyInstance>();
        try
        {
            // A scope value that matches no case leaves the candidate list empty.
            switch (settings.Scope)
            {
                case LintelScheduleScope.CurrentSelection:
                    if (uidoc != null && uidoc.Selection != null)
                    {
                        var ids = uidoc.Selection.GetElementIds();
                        if (ids != null)
                        {
                            foreach (var id in ids)
                            {
                                // Invalid ids, ids that do not resolve to a family instance, and
                                // instances whose category is not structural framing are skipped.
                                if (id == null || id == ElementId.InvalidElementId) continue;
                                var fi = doc.GetElement(id) as FamilyInstance;
                                if (fi != null && fi.IsValidObject && IsLintel(fi))
                                {
                                    coleccion.Add(fi);
                                }
                            }
                        }
                    }
                    break;
                case LintelScheduleScope.CurrentView:
                    if (doc.ActiveView != null)
                    {
                        foreach (FamilyInstance fi in new FilteredElementCollector(doc, doc.ActiveView.Id)
                            .OfCategory(BuiltInCategory.OST_StructuralFraming)
                            .OfClass(typeof(FamilyInstance)))
                        {
                            if (fi != null && fi.IsValidObject) coleccion.Add(fi);
                        }
                    }
                    break;
                case LintelScheduleScope.EntireProject:
                    foreach (FamilyInstance fi in new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralFraming)
                        .OfClass(typeof(FamilyInstance)))
                    {
                        if (fi != null && fi.IsValidObject) coleccion.Add(fi);
                    }
                    break;
            }
        }
        catch { }

        // Filtro por vista activa si el user lo pidio
        HashSet<long> idsVistaActiva = null;
        // The id set is built once from every non-type element in the active view, keyed by the
        // long value from ElementIdConverter.GetIdValue. If building it throws, the set stays null and
        // the view filter is skipped for every instance.
        if (settings.CurrentViewOnly && doc.ActiveView != null)
        {
            try
            {
                idsVistaActiva = new HashSet<long>(
                    new FilteredElementCollector(doc, doc.ActiveView.Id)
                        .WhereElementIsNotElementType()
                        .ToElementIds()
                        .Select(x => ElementIdConverter.GetIdValue(x)));
            }
            catch { }
        }

        // Each filter runs only when its setting is on. An exception on one instance drops just
        // that instance, because the add sits inside the same try.
        foreach (FamilyInstance fi in coleccion)
        {
            try
            {
                // Filtro de vista activa
                if (settings.CurrentViewOnly && idsVistaActiva != null && !idsVistaActiva.Contains(ElementIdConverter.GetIdValue(fi.Id))) continue;

                // Filtro Rev X marker
                if (settings.OnlyRalroLixLintels && !OpeningDetector.IsLintelElement(fi)) continue;

                // Filtro fase actual
                if (settings.CurrentPhaseOnly && doc.ActiveView != null)
                {
                    // An instance is dropped only when the view phase and the created phase both
                    // have values and differ; a missing parameter or value keeps it.
                    var p1 = doc.ActiveView.get_Parameter(BuiltInParameter.VIEW_PHASE);
                    var p2 = fi.get_Parameter(BuiltInParameter.PHASE_CREATED);
                    if (p1 != null && p2 != null && p1.HasValue && p2.HasValue && !p1.AsElementId().Equals(p2.AsElementId())) continue;
                }

                // Filtro Ignorar Borradas
                if (settings.IgnoreDeletedHosts && OpeningDetector.IsOrphanedReference(fi)) continue;

                resultado.Add(fi);
            }
            catch { }
        }

        return resultado;
    }

    /// <summary>
    /// Used only by the selection scope, since the collector scopes already restrict the category.
    /// </summary>
    private static bool IsLintel(FamilyInstance instance)
    {
        if (instance == null || !instance.IsValidObject || instance.Category == null || instance.Category.Id == null) return false;
        // The category id is read as an int through ElementIdConverter.GetIntegerValue and compared with the
        // built-in structural framing value.
        int catId = ElementIdConverter.GetIntegerValue(instance.Category.Id);
        return catId == (int)BuiltInCategory.OST_StructuralFraming;
    }
}
