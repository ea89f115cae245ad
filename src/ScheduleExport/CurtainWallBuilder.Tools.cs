/*
 * The element tools that the tool catalogue lists and BindArguments calls: tag types, parameter
 * writing, tagging, text notes, levels, selection, deletion, the level list and the model summary,
 * plus the field-name match that ApplyScheduleFormatting uses. Inputs arrive in metres and are
 * divided by 0.3048 for Revit's internal feet. Every model change runs in one transaction of its
 * own, and every method reports its outcome in a result object instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.MCP.Models;

namespace ScheduleExport
{
    public static partial class CurtainWallBuilder
    {
        /// <summary>
        /// Lists the loaded tag types (family symbols of the *Tags categories). A category that
        /// parses to a built-in category keeps that category's tags and the multi-category tags;
        /// any other text keeps tags whose category name contains it.
        /// </summary>
        public static List<McpFamilyTypeInfo> GetTagTypes(Document doc, string category)
        {
            // Results are gathered unsorted and ordered at the end; with no document the empty
            // list comes back at once.
            var list = new List<McpFamilyTypeInfo>();
            if (doc == null) return list;

            // A null targetCat means the text did not parse to a built-in category, and the name
            // match further down is used instead.
            var targetCat = ParseBuiltInCategory(category);
            // Dropping the prefix leaves the plain category stem to compare against, e.g.
            // OST_Doors gives "Doors"; it stays null when no built-in category was parsed.
            string targetName = targetCat?.ToString().Replace("OST_", "");

            foreach (var sym in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
            {
                // Symbols without a category cannot be classed as tags and are skipped before the
                // category id is cast.
                if (sym.Category == null) continue;
                // The category id is cast straight to BuiltInCategory, so only symbols whose enum
                // name ends in "Tags" pass the next test; an id outside the enum prints as a
                // number and fails it.
                string bicName = ((BuiltInCategory)sym.Category.Id.Value).ToString();
                if (!bicName.EndsWith("Tags", StringComparison.Ordinal)) continue;

                if (targetName != null)
                {
                    // OST_DoorTags tags OST_Doors: the stem "Door" begins the target's name.
                    string stem = bicName.Replace("OST_", "");
                    // Cutting the trailing "Tags" leaves the tagged category's stem, e.g.
                    // "WindowTags" gives "Window", which begins "Windows".
                    stem = stem.Substring(0, stem.Length - "Tags".Length);
                    // Multi-category tags are kept for every target because they can tag any
                    // category; other tag types must have a stem that begins the target name,
                    // ignoring case.
                    if (stem != "MultiCategory" && !targetName.StartsWith(stem, StringComparison.OrdinalIgnoreCase)) continue;
                }
                else if (!string.IsNullOrWhiteSpace(category))
                {
                    // With text that is not a built-in category, it is matched as a trimmed,
                    // case-insensitive substring of the category name, e.g. "door" keeps "Door
                    // Tags"; blank text keeps every tag type.
                    if ((sym.Category.Name ?? "").IndexOf(category.Trim(), StringComparison.OrdinalIgnoreCase) < 0) continue;
                }

                list.Add(new McpFamilyTypeInfo
                {
                    Id = sym.Id.AsLong(),
                    FamilyName = sym.FamilyName ?? "",
                    TypeName = sym.Name ?? "",
                    Category = sym.Category.Name ?? ""
                });
            }
            // Ordering by category, then family, then type gives a stable listing whatever order
            // the collector returned.
            return list.OrderBy(x => x.Category).ThenBy(x => x.FamilyName).ThenBy(x => x.TypeName).ToList();
        }

        /// <summary>
        /// Writes each named parameter on each element. Values are set by the parameter's storage
        /// type: text as given, integers (true/false as 1/0), doubles in internal units, element
        /// ids by number. Missing, read-only or unconvertible parameters are reported and skipped.
        /// </summary>
        public static McpActionResult SetParameters(Document doc, List<long> elementIds, Dictionary<string, object> parameters)
        {
            // Each early exit returns before a transaction is opened, so invalid input leaves the
            // model untouched.
            var result = new McpActionResult();
            if (doc == null) { result.Success = false; result.Message = "No document open"; return result; }
            if (elementIds == null || elementIds.Count == 0) { result.Success = false; result.Message = "No element ids given."; return result; }
            if (parameters == null || parameters.Count == 0) { result.Success = false; result.Message = "No parameters given."; return result; }

            // Per-element and per-parameter failures are collected here and reported in the
            // message instead of stopping the loop.
            var problems = new List<string>();
            using (var t = new Transaction(doc, "MCP Set Parameters"))
            {
                // One transaction covers every element, so all accepted writes land in a single
                // undo step.
                t.Start();
                try
                {
                    foreach (long id in elementIds)
                    {
                        // A missing id is recorded and skipped; the remaining ids are still
                        // processed.
                        var el = doc.GetElement(ToElementId(id));
                        if (el == null) { problems.Add($"element {id} not found"); continue; }

                        // An element is counted once however many of its parameters were written,
                        // so UpdatedCount counts elements, not values.
                        bool changed = false;
                        foreach (var kv in parameters)
                        {
                            // LookupParameter finds a parameter by its display name, and a name
                            // missing on one element is reported only for that element.
                            var p = el.LookupParameter(kv.Key);
                            if (p == null) { problems.Add($"{id}: no parameter '{kv.Key}'"); continue; }
                            if (p.IsReadOnly) { problems.Add($"{id}: '{kv.Key}' is read-only"); continue; }
                            try
                            {
                                // A false return from SetParameterValue, for example for a
                                // parameter with no storage type, is reported as not set rather
                                // than thrown.
                                if (SetParameterValue(p, kv.Value)) changed = true;
                                else problems.Add($"{id}: '{kv.Key}' was not set");
                            }
                            catch (Exception ex) { problems.Add($"{id}: '{kv.Key}' {ex.Message}"); }
                        }
                        if (changed)
                        {
                            result.UpdatedCount++;
                            result.AffectedIds.Add(id);
                        }
                    }
                    // The commit keeps every successful write even when other values were skipped,
                    // so a partly failed request still changes the model.
                    t.Commit();
                }
                catch (Exception ex)
                {
                    // Only an exception escaping the inner catches reaches here, and the rollback
                    // discards every write made so far.
                    t.RollBack();
                    result.Success = false;
                    result.Message = "Set parameters failed: " + ex.Message;
                    return result;
                }
            }

            // Success needs at least one changed element; e.g. three ids with one unknown and two
            // written give "Updated 2 of 3" and true.
            result.Success = result.UpdatedCount > 0;
            result.Message = $"Updated {result.UpdatedCount} of {elementIds.Count} element(s)."
                + (problems.Count > 0 ? " Skipped: " + string.Join("; ", problems) : "");
            return result;
        }

        private static bool SetParameterValue(Parameter p, object value)
        {
            // The value is converted to match how the parameter stores its data, not by the
            // parameter's display units.
            switch (p.StorageType)
            {
                case StorageType.String:
                    // A null value clears a text parameter by writing an empty string.
                    return p.Set(value?.ToString() ?? "");
                case StorageType.Integer:
                    // Booleans are mapped to 1 or 0 first, because Convert.ToInt32 is not used for
                    // them here.
                    if (value is bool b) return p.Set(b ? 1 : 0);
                    // Strings are parsed with the invariant culture, so "12" gives 12, while "1.5"
                    // throws a FormatException that the caller records as a problem.
                    return p.Set(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                case StorageType.Double:
                    // Doubles are written as given, in internal units, with no metre conversion;
                    // "2.5" parses with a dot as the decimal separator.
                    return p.Set(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                case StorageType.ElementId:
                    // Element id values are converted to a long first, so both numbers and numeric
                    // strings are accepted.
                    return p.Set(ToElementId(Convert.ToInt64(value, CultureInfo.InvariantCulture)));
                default:
                    // Any other storage type is reported as not set.
                    return false;
            }
        }

        /// <summary>
        /// Tags each element in the view at its location point plus the offsets (metres). A given
        /// tag type is used for every element; otherwise Revit picks the category's tag.
        /// </summary>
        public static McpActionResult TagElements(Document doc, UIDocument uidoc, List<long> elementIds, long? viewId,
            long? tagTypeId, bool addLeader, double offsetX, double offsetY)
        {
            var result = new McpActionResult();
            if (doc == null) { result.Success = false; result.Message = "No document open"; return result; }
            if (elementIds == null || elementIds.Count == 0) { result.Success = false; result.Message = "No element ids given."; return result; }

            View view = null;
            // Ids of zero or below count as not given, and an id that exists but is not a view
            // also falls through to the active views.
            if (viewId.HasValue && viewId.Value > 0)
                view = doc.GetElement(ToElementId(viewId.Value)) as View;
            if (view == null) view = uidoc?.ActiveView ?? doc.ActiveView;
            if (view == null) { result.Success = false; result.Message = "No view to tag in."; return result; }

            // The offset is in the view's plane with no height; e.g. 1 m right and 0.5 m up give
            // about 3.281 ft and 1.640 ft.
            var offset = new XYZ(offsetX / FeetToMeters, offsetY / FeetToMeters, 0);
            var problems = new List<string>();
            using (var t = new Transaction(doc, "MCP Tag Elements"))
            {
                t.Start();
                try
                {
                    foreach (long id in elementIds)
                    {
                        var el = doc.GetElement(ToElementId(id));
                        if (el == null) { problems.Add($"element {id} not found"); continue; }
                        try
                        {
                            // The tag head is placed at the element's location shifted by the same
                            // offset, so every tag sits the same distance from its element.
                            XYZ point = GetElementLocation(el) + offset;
                            // A positive tag type id tags with that exact type; otherwise the
                            // category mode lets Revit choose the category's tag.
                            IndependentTag tag = tagTypeId.HasValue && tagTypeId.Value > 0
                                ? IndependentTag.Create(doc, ToElementId(tagTypeId.Value), view.Id, new Reference(el), addLeader, TagOrientation.Horizontal, point)
                                : IndependentTag.Create(doc, view.Id, new Reference(el), addLeader, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, point);
                            // A tag that could not be made is recorded, and the loop moves on to
                            // the next element.
                            if (tag == null) { problems.Add($"element {id} could not be tagged"); continue; }
                            // AffectedIds receives the new tag ids, not the tagged element ids, so
                            // the caller can address the tags later.
                            result.AffectedIds.Add(tag.Id.AsLong());
                            result.UpdatedCount++;
                        }
                        catch (Exception ex) { problems.Add($"element {id}: {ex.Message}"); }
                    }
                    // Tags made before a per-element failure are kept, because those failures are
                    // caught inside the loop.
                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    result.Success = false;
                    result.Message = "Tagging failed: " + ex.Message;
                    return result;
                }
            }

            result.Success = result.UpdatedCount > 0;
            result.Message = $"Created {result.UpdatedCount} tag(s) in view '{view.Name}'."
                + (problems.Count > 0 ? " Skipped: " + string.Join("; ", problems) : "");
            return result;
        }

        /// <summary>
        /// Places a text note at (x, y) metres in the view, with the given text type or the
        /// document's default one.
        /// </summary>
        public static McpActionResult CreateTextNote(Document doc, UIDocument uidoc, long? viewId, string text,
            double x, double y, long? textTypeId)
        {
            var result = new McpActionResult();
            if (doc == null) { result.Success = false; result.Message = "No document open"; return result; }
            if (string.IsNullOrWhiteSpace(text)) { result.Success = false; result.Message = "No text given."; return result; }

            View view = null;
            if (viewId.HasValue && viewId.Value > 0)
                view = doc.GetElement(ToElementId(viewId.Value)) as View;
            if (view == null) view = uidoc?.ActiveView ?? doc.ActiveView;
            if (view == null) { result.Success = false; result.Message = "No view for the text note."; return result; }

            ElementId typeId = null;
            // A given type id is used only when it points to a text note type; any other element
            // falls back to the defaults below.
            if (textTypeId.HasValue && textTypeId.Value > 0 && doc.GetElement(ToElementId(textTypeId.Value)) is TextNoteType)
                typeId = ToElementId(textTypeId.Value);
            if (typeId == null)
            {
                typeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                // When the document has no default text type, the first text note type the
                // collector finds is used.
                if (typeId == null || typeId == ElementId.InvalidElementId)
                    typeId = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).FirstElementId();
            }
            // The type is settled before the transaction opens, so a document without text types
            // is reported without changing the model.
            if (typeId == null || typeId == ElementId.InvalidElementId) { result.Success = false; result.Message = "No text note type in the document."; return result; }

            using (var t = new Transaction(doc, "MCP Create Text Note"))
            {
                t.Start();
                try
                {
                    // The point lies in the view plane at height zero; e.g. (2, 1) m becomes about
                    // (6.562, 3.281) ft.
                    var note = TextNote.Create(doc, view.Id, new XYZ(x / FeetToMeters, y / FeetToMeters, 0), text, typeId);
                    t.Commit();
                    result.Success = true;
                    result.UpdatedCount = 1;
                    result.AffectedIds.Add(note.Id.AsLong());
                    // The message echoes the coordinates in metres, as they were given, to two
                    // decimals.
                    result.Message = $"Created text note (id {note.Id.AsLong()}) in view '{view.Name}' at ({x:F2}, {y:F2}) m.";
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    result.Success = false;
                    result.Message = "Create text note failed: " + ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a level at the elevation (metres), names it when a name is given, and adds a
        /// floor plan for it when asked and a floor-plan view type exists.
        /// </summary>
        public static McpActionResult CreateLevel(Document doc, string name, double elevation, bool createPlanView)
        {
            var result = new McpActionResult();
            if (doc == null) { result.Success = false; result.Message = "No document open"; return result; }

            using (var t = new Transaction(doc, "MCP Create Level"))
            {
                t.Start();
                try
                {
                    // Elevation is converted to feet, e.g. 3 m becomes about 9.843 ft.
                    var level = Level.Create(doc, elevation / FeetToMeters);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        // A name already taken is refused by Revit; the level then keeps its own.
                        try { level.Name = name.Trim(); } catch { }
                    }
                    // The level id is recorded first so the plan id, when one is made, follows it
                    // in AffectedIds.
                    result.AffectedIds.Add(level.Id.AsLong());

                    string planText = "";
                    if (createPlanView)
                    {
                        // The first floor-plan view family type the collector returns is used,
                        // with no choice among several.
                        var planType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
                        if (planType != null)
                        {
                            // The plan is created inside the same transaction, so a failure here
                            // also undoes the level.
                            var plan = ViewPlan.Create(doc, planType.Id, level.Id);
                            result.AffectedIds.Add(plan.Id.AsLong());
                            planText = $", floor plan '{plan.Name}' (id {plan.Id.AsLong()})";
                        }
                        else planText = ", no floor-plan view type for a plan";
                    }

                    t.Commit();
                    result.Success = true;
                    result.UpdatedCount = 1;
                    // level.Name is read back so the message shows the name that was kept, whether
                    // the requested one or Revit's own.
                    result.Message = $"Created level '{level.Name}' (id {level.Id.AsLong()}) at {elevation:F3} m{planText}.";
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    result.Success = false;
                    // After a rollback none of the recorded ids exist, so they are cleared before
                    // returning.
                    result.AffectedIds.Clear();
                    result.Message = "Create level failed: " + ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// Selects the elements that exist (added to the current selection when append is set)
        /// and zooms to them when asked.
        /// </summary>
        public static McpActionResult SelectElements(UIDocument uidoc, List<long> elementIds, bool append, bool zoom)
        {
            var result = new McpActionResult();
            if (uidoc?.Document == null) { result.Success = false; result.Message = "No document open"; return result; }
            if (elementIds == null || elementIds.Count == 0) { result.Success = false; result.Message = "No element ids given."; return result; }

            var doc = uidoc.Document;
            // Ids with no element are dropped silently; the count reported is only of those that
            // exist.
            var found = elementIds.Select(ToElementId).Where(id => doc.GetElement(id) != null).ToList();
            if (found.Count == 0) { result.Success = false; result.Message = "None of the given elements exists."; return result; }

            var selection = new List<ElementId>();
            // With append the current selection is kept and the found ids are added after it;
            // without it the selection is replaced.
            if (append) selection.AddRange(uidoc.Selection.GetElementIds());
            foreach (var id in found)
                if (!selection.Contains(id)) selection.Add(id);

            uidoc.Selection.SetElementIds(selection);
            if (zoom)
            {
                // A zoom failure is ignored, because the selection has already been set.
                try { uidoc.ShowElements(found); } catch { }
            }

            result.Success = true;
            // UpdatedCount and AffectedIds cover only the found ids, while the message also gives
            // the size of the whole selection.
            result.UpdatedCount = found.Count;
            result.AffectedIds = found.Select(id => id.AsLong()).ToList();
            result.Message = $"Selected {found.Count} element(s); {selection.Count} in the selection now.";
            return result;
        }

        /// <summary>
        /// Deletes the elements that exist in one transaction; the ids Revit removed, dependants
        /// included, are returned.
        /// </summary>
        public static McpActionResult DeleteElements(Document doc, List<long> elementIds)
        {
            var result = new McpActionResult();
            if (doc == null) { result.Success = false; result.Message = "No document open"; return result; }
            if (elementIds == null || elementIds.Count == 0) { result.Success = false; result.Message = "No element ids given."; return result; }

            // Checking existence first avoids handing Delete an id that has no element.
            var found = elementIds.Select(ToElementId).Where(id => doc.GetElement(id) != null).ToList();
            if (found.Count == 0) { result.Success = false; result.Message = "None of the given elements exists."; return result; }

            using (var t = new Transaction(doc, "MCP Delete Elements"))
            {
                t.Start();
                try
                {
                    // Delete returns every id it removed, dependants included, so the deleted
                    // count can be higher than the number requested.
                    var deleted = doc.Delete(found);
                    t.Commit();
                    result.Success = true;
                    result.AffectedIds = deleted.Select(id => id.AsLong()).ToList();
                    result.UpdatedCount = result.AffectedIds.Count;
                    // The message compares deleted with requested and names how many of the given
                    // ids were not found.
                    result.Message = $"Deleted {result.UpdatedCount} element(s) for {found.Count} requested"
                        + (found.Count < elementIds.Count ? $"; {elementIds.Count - found.Count} id(s) not found." : ".");
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    result.Success = false;
                    result.Message = "Delete failed: " + ex.Message;
                }
            }
            return result;
        }

        /// <summary>Every level, lowest first, as GetProjectInfo lists them.</summary>
        public static List<McpLevelInfo> GetLevels(Document doc)
        {
            var levels = new List<McpLevelInfo>();
            if (doc == null) return levels;
            // Levels are ordered by their internal elevation in feet, which gives the same order
            // as metres.
            foreach (var lvl in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation))
            {
                // Elevation is rounded to millimetres, e.g. 10 ft gives 3.048 m, and the same
                // value feeds the formatted text.
                double elevM = Math.Round(lvl.Elevation * FeetToMeters, 3);
                levels.Add(new McpLevelInfo
                {
                    Id = lvl.Id.AsLong(),
                    Name = lvl.Name,
                    ElevationFeet = Math.Round(lvl.Elevation, 3),
                    ElevationMeters = elevM,
                    ElevationFormatted = $"{elevM:F3} m"
                });
            }
            return levels;
        }

        /// <summary>
        /// One overview of the open model: project, active view, levels, counts of the common
        /// categories, and totals of views, sheets, family types and links.
        /// </summary>
        public static object GetModelSummary(Document doc, UIDocument uidoc)
        {
            // The summary is an anonymous object with snake_case names, so a missing document also
            // returns success false instead of throwing.
            if (doc == null) return new { success = false, message = "No active document." };

            // Templates are left out, and sheets are views too, so the list is split into plain
            // views and sheets below.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
            return new
            {
                success = true,
                title = doc.Title,
                file_path = doc.PathName ?? "",
                revit_version = doc.Application?.VersionName ?? "",
                active_view = (uidoc?.ActiveView ?? doc.ActiveView)?.Name ?? "",
                selected_count = uidoc?.Selection?.GetElementIds()?.Count ?? 0,
                element_count = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount(),
                type_count = new FilteredElementCollector(doc).WhereElementIsElementType().GetElementCount(),
                family_type_count = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).GetElementCount(),
                view_count = views.Count(v => !(v is ViewSheet)),
                sheet_count = views.Count(v => v is ViewSheet),
                link_count = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).GetElementCount(),
                levels = GetLevels(doc),
                category_counts = CountElementsByCategory(doc)
            };
        }

        /// <summary>
        /// True when two field names are the same ignoring case, or the same once spaces and
        /// punctuation are dropped; blank names match nothing.
        /// </summary>
        private static bool IsIdMatch(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            // Trimmed names equal ignoring case match before any normalising is done.
            if (string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            string na = NormalizeFieldName(a);
            // The length check keeps two names that both normalise to nothing from matching each
            // other.
            return na.Length > 0 && na == NormalizeFieldName(b);
        }
    }
}
