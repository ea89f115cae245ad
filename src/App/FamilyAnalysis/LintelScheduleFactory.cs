/*
 * Creates an empty structural framing schedule in the document under a name that no existing
 * schedule already uses. CreateSchedule takes the requested name, or a resource default when that
 * name is blank, and asks GenerateUniqueName for a free variant of it. It then creates the
 * schedule and renames it. Columns, filters, sorting and widths are left to
 * ScheduleFieldPopulator.PopulateFields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Lintels.Models;

namespace App.FamilyAnalysis;

/// <summary>
/// Crea el schedule de dinteles del proyecto con un nombre que no colisione
/// con los schedules existentes.
/// </summary>
public static class LintelScheduleFactory
{
    /// <summary>
    /// Crea un TABLA DE DESIGNACIONES nuevo con el nombre pedido. Si ya existe
    /// un schedule con ese nombre, le agrega un sufijo numerico hasta que
    /// no colisione. Retorna el ViewSchedule creado, o null si falla.
    /// </summary>
    public static ViewSchedule CreateSchedule(Document doc, LintelScheduleSettingsModel settings, out List<string> trace)
    {
        trace = new List<string>();
        // Null inputs return null with an empty trace; only an exception below adds a trace line.
        if (doc == null || settings == null) return null;

        try
        {
            string nombreDeseado = string.IsNullOrWhiteSpace(settings.NewScheduleName)
                ? Resources2.Messages.izl()
                : settings.NewScheduleName.Trim();
            string nombreUnico = GenerateUniqueName(doc, nombreDeseado);

            ElementId categoriaId = new ElementId(BuiltInCategory.OST_StructuralFraming);
            // The schedule is created with its default name and renamed afterwards. A failure in
            // either step is caught, reported in the trace, and makes the method return null.
            ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, categoriaId);
            if (schedule != null)
            {
                schedule.Name = nombreUnico;
            }
            return schedule;
        }
        catch (Exception ex)
        {
            trace.Add("Error creando schedule: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Retorna un nombre no usado en el doc. Si <paramref name="nombreBase"/> ya existe,
    /// agrega un sufijo incremental a partir de 1.
    /// </summary>
    public static string GenerateUniqueName(Document doc, string nombreBase)
    {
        if (doc == null) return nombreBase;
        // Existing names are read once into a snapshot and compared case-insensitively, so
        // "Dinteles" and "DINTELES" count as the same name.
        var existentes = new List<string>(new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSchedule))
            .Cast<ViewSchedule>()
            .Select(s => s.Name));
        if (!existentes.Contains(nombreBase, StringComparer.OrdinalIgnoreCase))
        {
            return nombreBase;
        }
        int n = 1;
        // Numeric suffixes are tried from 1 upward against that snapshot, and the first candidate
        // not found in it is returned.
        while (true)
        {
            string candidato = nombreBase + "_" + n + Resources2.Messages.fzg();
            if (!existentes.Contains(candidato, StringComparer.OrdinalIgnoreCase))
            {
                return candidato;
            }
            n++;
        }
    }
}
