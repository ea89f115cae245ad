/*
 * Turns a freshly created schedule definition into the configured lintel table. Selected fields
 * are resolved against the schedule's schedulable fields and added in settings order, each with
 * its heading, alignment and totals. Every added column is remembered under both its name and its
 * parameter name, so the marker filter and the sort keys reuse it instead of adding a second copy.
 * After that the phase, itemizing and grand totals are set, and the primary and secondary sorts
 * are appended in that order. Last, the document is regenerated so column widths can be measured
 * from the rendered cell text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Lintels.Models;

namespace App.FamilyAnalysis;

/// <summary>
/// Agrega al schedule los campos, filtros, fase, totales, orden y anchos
/// de columna configurados.
/// </summary>
public static class ScheduleFieldPopulator
{
    /// <summary>Retorna el count de columnas agregadas, o 0 si los datos no son validos.</summary>
    public static int PopulateFields(
        Document doc, ViewSchedule schedule,
        LintelScheduleSettingsModel settings,
        out List<string> faltantesOut, out List<string> tracesOut)
    {
        faltantesOut = new List<string>();
        tracesOut = new List<string>();
        int columnsAdded = 0;

        // Missing inputs return 0 with both out lists empty. Otherwise the result counts only
        // user-selected columns, never the hidden fields added later for filtering or sorting.
        if (doc == null || schedule == null || schedule.Definition == null || settings == null) return 0;

        ScheduleDefinition definition = schedule.Definition;
        // The schedulable field list is read once and shared by every lookup below, including the
        // sort and filter helpers.
        IList<SchedulableField> availableFields = definition.GetSchedulableFields();

        // Diccionario Name/ParameterName->ScheduleField de los campos ya agregados, para
        // reusar en vez de duplicar.
        var addedFields = new Dictionary<string, ScheduleField>(StringComparer.OrdinalIgnoreCase);

        // 1) Fields configurados por el user. MISMO orden que el checkbox
        //    list del Settings.
        foreach (ScheduleFieldItem item in settings.SelectedFields)
        {
            try
            {
                // The parameter name is tried before the friendly name; FindSchedulableField also
                // tries alternates and partial matches.
                SchedulableField sf = FindSchedulableField(doc, availableFields, item.ParameterName, item.Name);
                if (sf != null)
                {
                    ScheduleField added = definition.AddField(sf);
                    if (added != null)
                    {
                        if (!string.IsNullOrWhiteSpace(item.DisplayHeader))
                        {
                            added.ColumnHeading = item.DisplayHeader;
                        }

                        // Alineacion: las columnas de cantidad y conteo se centran.
                        try
                        {
                            // Centering applies when the lowercased field name contains "quantity"
                            // or a resource keyword, or when the field is the count field.
                            string lowerNameForAlign = (item.Name ?? string.Empty).ToLower();
                            if (lowerNameForAlign.Contains("quantity") || lowerNameForAlign.Contains(Resources2.Messages.hwb()) || sf.FieldType == ScheduleFieldType.Count)
                            {
                                added.HorizontalAlignment = ScheduleHorizontalAlignment.Center;
                            }
                        }
                        catch { }

                        // Totales selectivos segun el nombre del campo o si es de conteo.
                        if (settings.ShowTotals)
                        {
                            try
                            {
                                // Per-column totals are set only for names containing one of three
                                // resource keywords, or for the count field; every other column
                                // keeps plain values.
                                string lowerNameForTotals = (item.Name ?? string.Empty).ToLower();
                                if (lowerNameForTotals.Contains(Resources2.Messages.hwc()) ||
                                    lowerNameForTotals.Contains(Resources2.Messages.hvz()) ||
                                    lowerNameForTotals.Contains(Resources2.Messages.hwb()) ||
                                    sf.FieldType == ScheduleFieldType.Count)
                                {
                                    added.DisplayType = ScheduleFieldDisplayType.Totals;
                                }
                            }
                            catch { }
                        }

                        // Both keys point to the same ScheduleField, and the dictionary ignores
                        // case, so a later sort or filter request under either spelling finds this
                        // column. A second item with the same name overwrites the entry, but both
                        // columns stay in the definition.
                        addedFields[item.Name] = added;
                        if (!string.IsNullOrWhiteSpace(item.ParameterName))
                        {
                            addedFields[item.ParameterName] = added;
                        }
                        columnsAdded++;
                    }
                }
                else
                {
                    // Unresolved items are returned by name to the caller and traced, and the loop
                    // moves on to the next item.
                    faltantesOut.Add(item.Name);
                    tracesOut.Add("No se encontro campo schedulable para: " + item.Name + Resources2.Messages.izn());
                }
            }
            catch (Exception ex)
            {
                // An exception on one item is traced and does not stop the remaining fields.
                tracesOut.Add("Excepcion al añadir campo " + item.Name + ": " + ex.Message);
            }
        }

        // 1.5) Filtro Rev X del schedule
        if (settings.OnlyRalroLixLintels)
        {
            // This runs after the selected columns are added, so a visible marker column is reused
            // rather than duplicated.
            AddMarkerFilter(doc, definition, availableFields, addedFields);
        }

        // 1.6) Fase actual: el schedule toma la fase de la vista activa
        if (settings.CurrentPhaseOnly && doc.ActiveView != null)
        {
            try
            {
                Parameter viewPhase = doc.ActiveView.get_Parameter(BuiltInParameter.VIEW_PHASE);
                Parameter schedulesPhase = schedule.get_Parameter(BuiltInParameter.VIEW_PHASE);
                // The view's phase is copied only when the view has a phase and the schedule's
                // parameter is writable; otherwise the schedule keeps its own phase.
                if (viewPhase != null && viewPhase.HasValue && schedulesPhase != null && !schedulesPhase.IsReadOnly)
                {
                    schedulesPhase.Set(viewPhase.AsElementId());
                }
            }
            catch { }
        }

        // 2) Itemizado y totales generales
        try
        {
            // The schedule is grouped only when GroupIdenticalLintels is true and
            // ItemizeEveryInstance is false. Every other combination lists one row per instance.
            definition.IsItemized = !settings.GroupIdenticalLintels || settings.ItemizeEveryInstance;
            definition.ShowGrandTotal = settings.GrandTotals;
            if (settings.GrandTotals)
            {
                // The grand total title row follows ShowTotals. The count and the fixed "TOTAL"
                // title are each set in their own try, so one failing setter does not skip the
                // other.
                definition.ShowGrandTotalTitle = settings.ShowTotals;
                try { definition.ShowGrandTotalCount = true; } catch { }
                try { definition.GrandTotalTitle = "TOTAL"; } catch { }
            }
        }
        catch { }

        // 4) Sort primary / Sort secondary (after AddField for fields that need auto-hide)
        ApplySortGroup(doc, definition, settings.SortByField, settings.SortByOrder, addedFields, availableFields);
        // The primary sort is applied before the secondary because sort levels are appended in
        // order. A field that the first call adds as hidden is found in addedFields by the second
        // call.
        ApplySortGroup(doc, definition, settings.ThenByField, settings.ThenByOrder, addedFields, availableFields);

        // 5) Auto Column Width: refresca la tabla ANTES de medir anchos.
        if (settings.AutoColumnWidth)
        {
            // Regenerating first lets the table data reflect the fields, filters and sorting just
            // set. Measuring before it could read stale or empty cells.
            try { doc.Regenerate(); } catch { }
            AutoFitColumnWidths(doc, schedule, definition);
        }

        return columnsAdded;
    }

    /// <summary>
    /// Sets each visible column's width from the widest of its heading and body texts, using
    /// MeasureDisplayUnits as millimetres. An error while setting one width skips only that column;
    /// any other error ends the fitting silently.
    /// </summary>
    private static void AutoFitColumnWidths(Document doc, ViewSchedule schedule, ScheduleDefinition definition)
    {
        try
        {
            TableData tableData = schedule.GetTableData();
            if (tableData == null) return;

            TableSectionData body = tableData.GetSectionData(SectionType.Body);
            if (body == null || body.NumberOfColumns <= 0) return;

            // Columnas renderizadas: los campos visibles en el orden de la definicion;
            // los campos ocultos no ocupan columna.
            List<ScheduleField> columnasRenderizadas = new List<ScheduleField>();
            // Hidden fields produce no body column, so only visible fields are mapped, in
            // definition order, to consecutive body columns.
            int totalFieldsRef = definition.GetFieldCount();
            for (int fieldRef = 0; fieldRef < totalFieldsRef; fieldRef++)
            {
                ScheduleField field = definition.GetField(fieldRef);
                if (field != null && !field.IsHidden)
                {
                    columnasRenderizadas.Add(field);
                }
            }

            int firstColumn = body.FirstColumnNumber;
            int lastColumn = body.LastColumnNumber;
            int firstRow = body.FirstRowNumber;
            int lastRow = body.LastRowNumber;

            for (int visibleIndex = 0; visibleIndex < columnasRenderizadas.Count; visibleIndex++)
            {
                // Visible field i is taken to sit at body column firstColumn + i, and fields past
                // the last body column are not measured.
                int columnNumber = firstColumn + visibleIndex;
                if (columnNumber > lastColumn) break;

                ScheduleField field = columnasRenderizadas[visibleIndex];
                string heading = field.ColumnHeading;
                // A blank heading falls back to the field name, so the width still covers the
                // header text.
                if (string.IsNullOrWhiteSpace(heading))
                {
                    try { heading = field.GetName(); } catch { }
                }

                double maxUnits = MeasureDisplayUnits(heading);

                // Se miden como maximo 1000 filas para no recorrer tablas enormes.
                int maxRowToScan = Math.Min(lastRow, firstRow + 1000);
                for (int rowNumber = firstRow; rowNumber <= maxRowToScan; rowNumber++)
                {
                    string text = null;
                    // The section text is read first, and the schedule-level text only if that
                    // read throws.
                    try { text = body.GetCellText(rowNumber, columnNumber); }
                    catch
                    {
                        try { text = schedule.GetCellText(SectionType.Body, rowNumber, columnNumber); } catch { }
                    }
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    string clean = text.Trim();
                    // Cells equal to the schedule name, bare or in angle brackets, are skipped so
                    // a title cell cannot widen a column.
                    if (clean.Equals("<" + schedule.Name + ">", StringComparison.OrdinalIgnoreCase) ||
                        clean.Equals(schedule.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    double length = MeasureDisplayUnits(clean);
                    if (length > maxUnits) maxUnits = length;
                }

                // Ancho en milimetros: contenido + margen, acotado entre 22 y 140.
                double widthMilimetros = maxUnits + 9.0;
                // Example: the heading "TOTAL" weighs 5 × 2.4 = 12.0 units, plus 9 gives 21, which
                // is raised to the 22 minimum. A text weighing 150 units would be capped at 140.
                widthMilimetros = Math.Max(22.0, Math.Min(140.0, widthMilimetros));

                // Revit column widths are in feet, so 22 mm becomes 22 / 304.8 ≈ 0.0722 ft.
                double revitFeet = widthMilimetros / 304.8;
                try
                {
                    body.SetColumnWidth(columnNumber, revitFeet);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Multi-line text is measured by its widest line. Empty lines are dropped by the split, and
    /// null or blank text weighs 0.
    /// </summary>
    private static double MeasureDisplayUnits(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0.0;
        double max = 0.0;
        string[] lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            double length = MeasureLineDisplayUnits(line.Trim());
            if (length > max) max = length;
        }
        return max;
    }

    private static double MeasureLineDisplayUnits(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return 0.0;

        // Peso aproximado de cada caracter segun su ancho visible.
        double units = 0.0;
        foreach (char ch in line)
        {
            // The checks run in order, so 'I' gets the thin weight and 'W' or 'M' the wide weight
            // before the general uppercase rule is reached.
            if (ch == ' ' || ch == '.' || ch == ',' || ch == ':' || ch == ';' || ch == '!' || ch == '|' || ch == '\'' || ch == '`')
            {
                units += 1.3;
            }
            else if (ch == 'i' || ch == 'l' || ch == 'j' || ch == 't' || ch == 'I' || ch == '(' || ch == ')' || ch == '[' || ch == ']' || ch == '{' || ch == '}' || ch == '-' || ch == '/' || ch == '\\' || ch == '_')
            {
                units += 1.5;
            }
            else if (ch == 'W' || ch == 'M' || ch == 'w' || ch == 'm' || ch == '@' || ch == '%' || ch == '&' || ch == '+' || ch == '=' || ch == '*')
            {
                units += 2.8;
            }
            else if (char.IsUpper(ch))
            {
                units += 2.4;
            }
            else if (char.IsDigit(ch))
            {
                units += 2.2;
            }
            else if (ch >= 0x0600 && ch <= 0x06FF)
            {
                units += 2.4;
            }
            else
            {
                units += 1.9;
            }
        }
        return units;
    }

    /// <summary>
    /// Resolves a configured field to one of the schedule's schedulable fields, or returns null
    /// when nothing matches. Both names are trimmed, and null becomes empty.
    /// </summary>
    public static SchedulableField FindSchedulableField(Document doc, IList<SchedulableField> available, string parameterName, string friendlyName)
    {
        if (available == null) return null;
        string p = parameterName?.Trim() ?? string.Empty;
        string f = friendlyName?.Trim() ?? string.Empty;

        // El campo de conteo se resuelve por su tipo antes que por nombre.
        if (p.Equals(Resources2.Messages.hvq(), StringComparison.OrdinalIgnoreCase) ||
            f.Equals(Resources2.Messages.hvq(), StringComparison.OrdinalIgnoreCase))
        {
            // The count field is matched by its FieldType rather than by name. If the schedule
            // offers no count field, the search falls through to the name passes.
            SchedulableField countField = available.FirstOrDefault(sf => sf.FieldType == ScheduleFieldType.Count);
            if (countField != null) return countField;
        }

        // Candidates keep their order: parameter name, then friendly name, then the alternates
        // added by each matching keyword rule. Earlier candidates win ties.
        var toTry = new List<string> { p, f };

        // Nombres alternativos segun palabras clave del parametro o del nombre visible.
        string lowerP = p.ToLower();
        string lowerF = f.ToLower();
        // Each rule tests the lowercased names by substring. Several rules can match, and each one
        // appends its alternates.
        if (lowerP.Contains(Resources2.Messages.izt()) || lowerF.Contains(Resources2.Messages.izt()) || lowerF.Contains(Resources2.Messages.hsd()))
        {
            toTry.Add(Resources2.Messages.gmk());
            toTry.Add(Resources2.Messages.hvi());
            toTry.Add(Resources2.Messages.hiw());
        }
        if (lowerP.Contains(Resources2.Messages.hwc()) || lowerF.Contains(Resources2.Messages.hwc()))
        {
            toTry.Add(Resources2.Messages.izu());
            toTry.Add(Resources2.Messages.hpu());
            toTry.Add(Resources2.Messages.izv());
        }
        if (lowerP.Contains(Resources2.Messages.itg()) || lowerF.Contains(Resources2.Messages.itg()))
        {
            toTry.Add(Resources2.Messages.hvx());
            toTry.Add(Resources2.Messages.hdi());
        }
        if (lowerP.Contains(Resources2.Messages.izw()) || lowerF.Contains(Resources2.Messages.izw()))
        {
            toTry.Add(Resources2.Messages.hda());
        }
        if (lowerP.Contains(Resources2.Messages.izx()) || lowerF.Contains(Resources2.Messages.izx()))
        {
            toTry.Add(Resources2.Messages.hdm());
        }
        if (lowerP.Contains(Resources2.Messages.izy()) || lowerF.Contains(Resources2.Messages.izy()))
        {
            toTry.Add(Resources2.Messages.hpx());
            toTry.Add(Resources2.Messages.hdp());
        }
        if (lowerP.Contains(Resources2.Messages.izz()) || lowerF.Contains(Resources2.Messages.izz()))
        {
            toTry.Add(Resources2.Messages.jaa());
        }
        if (lowerP.Contains(Resources2.Messages.hvz()) || lowerF.Contains(Resources2.Messages.hvz()))
        {
            toTry.Add(Resources2.Messages.hpw());
        }

        // 1) Nombre exacto, case-insensitive
        foreach (string cand in toTry)
        {
            // The exact pass runs over all candidates before any substring pass, so an exact hit
            // on a later candidate beats a partial hit on an earlier one.
            if (string.IsNullOrWhiteSpace(cand)) continue;

            foreach (SchedulableField sf in available)
            {
                if (sf != null && string.Equals(sf.GetName(doc), cand, StringComparison.OrdinalIgnoreCase))
                {
                    return sf;
                }
            }
        }

        // 2) El nombre contiene el candidato, solo para terminos de 3 o mas caracteres
        foreach (string cand in toTry)
        {
            // Candidates shorter than 3 characters are skipped here so a short term cannot match
            // inside unrelated names. For each candidate, the first available field whose name
            // contains it is returned.
            if (string.IsNullOrWhiteSpace(cand) || cand.Length < 3) continue;

            foreach (SchedulableField sf in available)
            {
                if (sf != null && sf.GetName(doc).IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return sf;
                }
            }
        }

        return null;
    }

    /// <summary>Agrega un criterio de orden al schedule. Si el campo no esta ya agregado
    /// como columna, lo agrega oculto solo para ordenar.</summary>
    private static void ApplySortGroup(
        Document doc,
        ScheduleDefinition definition,
        string sortByField,
        LintelSortOrder sortByOrder,
        Dictionary<string, ScheduleField> addedFields,
        IList<SchedulableField> availableFields)
    {
        // A blank name or the "(Ninguno)"/"None" entry (the panel's sort lists offer "None") means
        // no sort level, and nothing is added.
        if (string.IsNullOrWhiteSpace(sortByField) || sortByField.Equals("(Ninguno)", StringComparison.OrdinalIgnoreCase)
            || sortByField.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Si el campo ya esta agregado como columna se usa ese ScheduleField;
        // si no, se busca en availableFields y se agrega oculto.
        ScheduleField scheduleField = null;
        // The lookup is case-insensitive on the Name and ParameterName keys registered by
        // PopulateFields.
        if (!addedFields.TryGetValue(sortByField, out scheduleField) || scheduleField == null)
        {
            // The sort name is used as both the parameter name and the friendly name for the
            // lookup.
            SchedulableField sched = FindSchedulableField(doc, availableFields, sortByField, sortByField);
            if (sched != null)
            {
                try
                {
                    scheduleField = definition.AddField(sched);
                    if (scheduleField != null)
                    {
                        // The field is hidden so it can drive sorting without showing a column. It
                        // is registered so a later sort on the same name reuses it.
                        scheduleField.IsHidden = true;
                        addedFields[sortByField] = scheduleField;
                    }
                }
                catch { }
            }
        }

        if (scheduleField != null)
        {
            try
            {
                // Any value other than Ascending maps to Descending.
                ScheduleSortOrder order = sortByOrder == LintelSortOrder.Ascending
                    ? ScheduleSortOrder.Ascending
                    : ScheduleSortOrder.Descending;
                ScheduleSortGroupField sg = new ScheduleSortGroupField(scheduleField.FieldId, order);
                // Sort levels are appended, so this one ranks after any added earlier.
                definition.AddSortGroupField(sg);
            }
            catch { }
        }
    }

    /// <summary>Agrega un filtro que deja solo los elementos cuyo parametro marcador
    /// empieza con el valor de Rev X. El campo del marcador se agrega oculto si falta.</summary>
    private static void AddMarkerFilter(
        Document doc,
        ScheduleDefinition definition,
        IList<SchedulableField> availableFields,
        Dictionary<string, ScheduleField> addedFields)
    {
        try
        {
            ScheduleField filterField = null;
            // The marker field is keyed in addedFields by the same resource name, so a visible
            // column the user selected under that name is reused.
            if (!addedFields.TryGetValue(Resources2.Messages.hdm(), out filterField) || filterField == null)
            {
                SchedulableField sf = FindSchedulableField(doc, availableFields, Resources2.Messages.hdm(), Resources2.Messages.hdm());
                if (sf != null)
                {
                    filterField = definition.AddField(sf);
                    if (filterField != null)
                    {
                        filterField.IsHidden = true;
                        addedFields[Resources2.Messages.hdm()] = filterField;
                    }
                }
            }

            if (filterField != null)
            {
                // Keeps only rows whose marker value begins with the resource-provided prefix. If
                // no marker field can be resolved, no filter is added.
                ScheduleFilter filter = new ScheduleFilter(filterField.FieldId, ScheduleFilterType.BeginsWith, Resources2.Messages.ixo());
                definition.AddFilter(filter);
            }
        }
        catch { }
    }
}
