/*
 * Runs six separate Revit model operations. Each one returns an anonymous object with a success
 * flag, counts, a per-element list and a message built from resource strings. Each method first
 * checks its inputs and returns success = false with an error rather than throwing. It then
 * gathers elements with FilteredElementCollector and decides what to change before opening a
 * transaction. All writes go into one transaction that the method starts and commits itself. The
 * methods share no state, so they can be called in any order, but a caller must not hold another
 * open transaction on the document when calling one that writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Licensing;

// =============================================================================
// Docs.cs
// Revit API operations: rooms, doors/windows, sheets/views, titleblocks
// Each method: one transaction, structured result object
// =============================================================================

namespace ScheduleExport
{
    public static partial class CurtainWallBuilder
    {
        // ---------------------------------------------------------------------
        // 1. FIND ROOMS WITHOUT LOCATION OR 0 AREA
        // ---------------------------------------------------------------------
        /// <param name="doc">Active document</param>
        /// <param name="uiDoc">UIDocument</param>
        /// <param name="deleteRooms">If true, delete the problematic rooms</param>
        public static object PurgeUnplacedRooms(Document doc, UIDocument uiDoc, bool deleteRooms = false)
        {
            // A null document yields a failure object rather than an exception; every method here
            // starts with the same check.
            if (doc == null) return new { success = false, error = Resources2.Messages.fys() };

            // Room-category instances are cast to Room; the collector returns unplaced rooms as
            // well as placed ones, which is what lets the checks below find them.
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<Room>()
                .ToList();

            var problemRooms = new List<object>();
            var elementsToDelete = new List<ElementId>();

            foreach (var room in rooms)
            {
                string issue = null;
                // A room with no Location has never been placed. A placed room whose area is at or
                // below 0.0001 (internal square feet) counts as having no area, which covers exact
                // zero and tiny floating-point leftovers. Only the first matching issue is
                // recorded per room.
                if (room.Location == null)
                    issue = Resources2.Messages.iuy();
                else if (room.Area <= 0.0001)
                    issue = Resources2.Messages.iuz();

                if (issue != null)
                {
                    // Name and number fall back when the parameter is missing; the report entry is
                    // built for every problem room whether or not deletion was requested.
                    problemRooms.Add(new
                    {
                        id = ElementIdConverter.GetIdValue(room.Id),
                        name = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? room.Name,
                        number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? Resources2.Messages.fft(),
                        issue
                    });
                    // Ids are collected instead of deleted inside the loop so all deletions happen
                    // in one transaction after iteration ends.
                    if (deleteRooms) elementsToDelete.Add(room.Id);
                }
            }

            int deletedCount = 0;
            // No transaction is opened when nothing is to be deleted, so a report-only call leaves
            // the document unchanged.
            if (deleteRooms && elementsToDelete.Count > 0)
            {
                using (var t = new Transaction(doc, Resources2.Messages.iva()))
                {
                    t.Start();
                    // Delete returns every id Revit removed, including dependent elements, so
                    // deletedCount can exceed the number of rooms listed.
                    deletedCount = doc.Delete(elementsToDelete).Count;
                    t.Commit();
                }
            }

            // foundCount always reflects the problems found, while deletedCount stays 0 unless
            // deletion ran; the message switches on the request flag, not on whether anything was
            // actually deleted.
            return new
            {
                success = true,
                foundCount = problemRooms.Count,
                deletedCount,
                rooms = problemRooms,
                message = deleteRooms
                    ? Resources2.Messages.ivc() + deletedCount + Resources2.Messages.ivd()
                    : Resources2.Messages.hyk() + problemRooms.Count + Resources2.Messages.ivb()
            };
        }

        // ---------------------------------------------------------------------
        // 2. FIND UNPLACED VIEWS
        // ---------------------------------------------------------------------
        /// <param name="doc">Active document</param>
        /// <param name="uiDoc">UIDocument</param>
        /// <param name="viewTypes">Optional filter: view types to include (e.g., ["FloorPlan","Section","Elevation"])</param>
        /// <param name="deleteViews">If true, delete the unplaced views</param>
        public static object PurgeUnusedViews(Document doc, UIDocument uiDoc, List<string> viewTypes = null, bool deleteViews = false)
        {
            if (doc == null) return new { success = false, error = Resources2.Messages.fys() };

            // Gather all views referenced on sheets
            var sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .ToList();

            // Placed view ids are stored as long values so that each view below needs one set
            // lookup rather than a scan over every sheet.
            var placedViewIds = new HashSet<long>();
            foreach (var sheet in sheets)
            {
                // A view placed on several sheets adds the same id repeatedly; the HashSet ignores
                // the duplicates.
                foreach (var vid in sheet.GetAllPlacedViews())
                    placedViewIds.Add(ElementIdConverter.GetIdValue(vid));
            }

            // Gather all views
            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !(v is ViewSheet) && v.ViewType != ViewType.Undefined && !v.IsTemplate)
                .ToList();

            var unplaced = new List<object>();
            var elementsToDelete = new List<ElementId>();

            // The collector query already dropped sheets, templates and views of Undefined type.
            // The loop also skips schedules and assembly views, then applies the optional type
            // filter and the name exclusions before testing placement.
            foreach (var view in views)
            {
                // Skip sheets, schedules and assembly views
                if (view is ViewSheet || view is ViewSchedule || view.IsAssemblyView)
                    continue;

                // Apply type filter if provided
                if (viewTypes != null && viewTypes.Count > 0)
                {
                    // The filter compares against the ViewType enum name ignoring case, so
                    // "floorplan" matches ViewType.FloorPlan; an entry that names no view type
                    // simply matches nothing.
                    string viewTypeName = view.ViewType.ToString();
                    if (!viewTypes.Any(f => viewTypeName.Equals(f, StringComparison.OrdinalIgnoreCase)))
                        continue;
                }

                // Check if view is placed on any sheet
                bool isPlaced = placedViewIds.Contains(ElementIdConverter.GetIdValue(view.Id));

                // Views whose name equals one resource string or starts with another are never
                // reported or deleted, even when unplaced; StartsWith here is case-sensitive.
                if (view.Name == Resources2.Messages.ive() || view.Name.StartsWith(Resources2.Messages.ivf()))
                    continue;

                if (!isPlaced)
                {
                    unplaced.Add(new
                    {
                        id = ElementIdConverter.GetIdValue(view.Id),
                        name = view.Name,
                        viewType = view.ViewType.ToString()
                    });
                    // Ids go to the delete list only when deletion was requested, so the list
                    // stays empty in report mode.
                    if (deleteViews)
                        elementsToDelete.Add(view.Id);
                }
            }

            int deletedCount = 0;
            if (deleteViews && elementsToDelete.Count > 0)
            {
                using (var t = new Transaction(doc, Resources2.Messages.ivg()))
                {
                    t.Start();
                    // Deleting a view also removes elements that depend on it, and the returned
                    // count includes them.
                    deletedCount = doc.Delete(elementsToDelete).Count;
                    t.Commit();
                }
            }

            return new
            {
                success = true,
                foundCount = unplaced.Count,
                deletedCount,
                views = unplaced,
                message = deleteViews
                    ? Resources2.Messages.ivi() + deletedCount + Resources2.Messages.ivj()
                    : Resources2.Messages.hyk() + unplaced.Count + Resources2.Messages.ivh()
            };
        }

        // ---------------------------------------------------------------------
        // 3. SORT AND RENUMBER ELEMENTS OF A CATEGORY
        // ---------------------------------------------------------------------
        /// <param name="doc">Active document</param>
        /// <param name="uiDoc">UIDocument</param>
        /// <param name="categoryName">Category to renumber</param>
        /// <param name="prefix">Optional prefix</param>
        /// <param name="suffix">Optional suffix</param>
        /// <param name="startNumber">Starting number</param>
        /// <param name="digits">Number width (zero‑padded)</param>
        /// <param name="sortType">Sort mode</param>
        /// <param name="direction">Sort direction by position</param>
        public static object NumberElementsByCategory(Document doc, UIDocument uiDoc,
            string categoryName, string prefix = "", string suffix = "", int startNumber = 1, int digits = 2,
            string sortType = "Coordinates", string direction = "LeftToRight")
        {
            if (doc == null) return new { success = false, error = Resources2.Messages.fys() };
            // A blank or whitespace-only category name fails before any lookup.
            if (string.IsNullOrWhiteSpace(categoryName)) return new { success = false, error = Resources2.Messages.ivk() };

            // Determine category
            BuiltInCategory category;
            // The name is trimmed and lower-cased, then compared to resource strings through
            // pattern guards. Each category except parking accepts two spellings, and any other
            // value returns a failure that quotes the original input.
            var catStr = categoryName.Trim().ToLowerInvariant();
            switch (catStr)
            {
                case var s when s == Resources2.Messages.hrq():
                case var s2 when s2 == Resources2.Messages.hsa():
                    category = BuiltInCategory.OST_Doors;
                    break;
                case var s when s == Resources2.Messages.hrs():
                case var s2 when s2 == Resources2.Messages.hsb():
                    category = BuiltInCategory.OST_Rooms;
                    break;
                case var s when s == Resources2.Messages.hse():
                case var s2 when s2 == Resources2.Messages.hsj():
                    category = BuiltInCategory.OST_Windows;
                    break;
                case var s when s == Resources2.Messages.hsf():
                case var s2 when s2 == Resources2.Messages.iun():
                    category = BuiltInCategory.OST_StructuralColumns;
                    break;
                case var s when s == Resources2.Messages.hsi():
                    category = BuiltInCategory.OST_Parking;
                    break;
                default:
                    return new { success = false, error = Resources2.Messages.hus() + categoryName + Resources2.Messages.ivl() };
            }

            // Collect instances (excluding types)
            var instances = new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();

            // A category with no instances is reported as a failure rather than as a zero-count
            // success.
            if (instances.Count == 0)
                return new { success = false, error = Resources2.Messages.ivm() + categoryName + Resources2.Messages.gdl() };

            // Sort according to requested option
            List<Element> ordered;
            // The by-room mode applies only to doors and windows, because only those use
            // ToRoom/FromRoom. For any other category sortType is ignored and direction decides
            // the order. A direction matching neither resource value falls to the last branch,
            // left to right. Elements without a LocationPoint use 0 for X and Y, and Y descending
            // puts points higher on the plan first.
            if (sortType.Equals(Resources2.Messages.ivn(), StringComparison.OrdinalIgnoreCase) && (category == BuiltInCategory.OST_Doors || category == BuiltInCategory.OST_Windows))
            {
                // Doors and windows: by room number, then left to right
                ordered = instances.OrderBy(e =>
                                   {
                                       // Elements that are not FamilyInstance give null here and
                                       // so fall through to the empty key.
                                       var fi = e as FamilyInstance;
                                       // The key is the ToRoom number, then the FromRoom number,
                                       // then an empty string, so elements with no room sort
                                       // first. Numbers compare as text, so room "10" comes before
                                       // room "2"; ties are broken by X ascending.
                                       return fi?.ToRoom?.Number ?? fi?.FromRoom?.Number ?? string.Empty;
                                   })
                                   .ThenBy(e => (e.Location as LocationPoint)?.Point.X ?? 0)
                                   .ToList();
            }
            else if (direction.Equals(Resources2.Messages.ivo(), StringComparison.OrdinalIgnoreCase))
            {
                // Top to bottom, then left to right
                ordered = instances.OrderByDescending(e => (e.Location as LocationPoint)?.Point.Y ?? 0)
                                   .ThenBy(e => (e.Location as LocationPoint)?.Point.X ?? 0)
                                   .ToList();
            }
            else if (direction.Equals(Resources2.Messages.ivp(), StringComparison.OrdinalIgnoreCase))
            {
                // Right to left, then top to bottom
                ordered = instances.OrderByDescending(e => (e.Location as LocationPoint)?.Point.X ?? 0)
                                   .ThenByDescending(e => (e.Location as LocationPoint)?.Point.Y ?? 0)
                                   .ToList();
            }
            else
            {
                // Left to right, then top to bottom
                ordered = instances.OrderBy(e => (e.Location as LocationPoint)?.Point.X ?? 0)
                                   .ThenByDescending(e => (e.Location as LocationPoint)?.Point.Y ?? 0)
                                   .ToList();
            }

            var results = new List<object>();

            // Both numbering passes share one transaction; if a Set throws, the transaction is
            // disposed without Commit and the whole renumbering is rolled back.
            using (var t = new Transaction(doc, Resources2.Messages.ivq()))
            {
                t.Start();

                // Temporary pass: assign unique numbers to avoid collisions
                for (int i = 0; i < ordered.Count; i++)
                {
                    // Rooms carry their number in ROOM_NUMBER; every other category here uses the
                    // Mark parameter.
                    var param = ordered[i].get_Parameter(
                        category == BuiltInCategory.OST_Rooms ? BuiltInParameter.ROOM_NUMBER : BuiltInParameter.ALL_MODEL_MARK);
                    // Every writable value is first replaced by a placeholder built from the loop
                    // index and four characters of a fresh GUID. When the final numbers are
                    // written below, no element is then given a value that another element still
                    // holds.
                    if (param != null && !param.IsReadOnly)
                        param.Set($"{Resources2.Messages.ivr()}{i}{Resources2.Messages.fkk()}{Guid.NewGuid().ToString(Resources2.Messages.ggi()).Substring(0, 4)}");
                }

                // Regenerate updates the model after the placeholder writes and before the final
                // values are set.
                doc.Regenerate();

                // current advances only after a write, so skipped elements use up no number and
                // the sequence has no gaps.
                int current = startNumber;
                for (int i = 0; i < ordered.Count; i++)
                {
                    var e = ordered[i];
                    var param = e.get_Parameter(
                        category == BuiltInCategory.OST_Rooms ? BuiltInParameter.ROOM_NUMBER : BuiltInParameter.ALL_MODEL_MARK);
                    // This is the same null and read-only test as the first pass, so exactly the
                    // elements that received a placeholder are renumbered.
                    if (param == null || param.IsReadOnly) continue;

                    string oldNum = param.AsString() ?? Resources2.Messages.fft();
                    // PadLeft only widens. With digits 3, a value of 7 becomes "007", but 123 with
                    // digits 2 stays "123", and digits of 0 or less adds no padding. With prefix
                    // "D-", start 1 and digits 2, the results are D-01, D-02 and so on.
                    string num = current.ToString().PadLeft(digits, '0');
                    string newNum = prefix + num + suffix;
                    param.Set(newNum);

                    results.Add(new
                    {
                        id = ElementIdConverter.GetIdValue(e.Id),
                        oldNumber = oldNum,
                        newNumber = newNum,
                        category = categoryName
                    });

                    current++;
                }

                t.Commit();
            }

            // sortedCount counts only the elements actually written, so it can be lower than the
            // number collected.
            return new
            {
                success = true,
                sortedCount = results.Count,
                results,
                message = Resources2.Messages.ivs() + results.Count + Resources2.Messages.fko() + categoryName + Resources2.Messages.ivt() + startNumber + Resources2.Messages.fwk()
            };
        }

        // ---------------------------------------------------------------------
        // 4. FIND/REPLACE TEXT AND ADD PREFIX/SUFFIX TO NAMES
        // ---------------------------------------------------------------------
        /// <param name="doc">Active document</param>
        /// <param name="uiDoc">UIDocument</param>
        /// <param name="target">"Views" or sheets</param>
        /// <param name="filter">Only names containing this text are changed (optional)</param>
        /// <param name="find">Text to search for (optional)</param>
        /// <param name="replace">Text to replace the found portion with</param>
        /// <param name="prefix">New prefix to add</param>
        /// <param name="suffix">New suffix to add</param>
        public static object RenameViews(Document doc, UIDocument uiDoc,
            string target = "Views", string filter = null, string find = null,
            string replace = "", string prefix = "", string suffix = "")
        {
            if (doc == null) return new { success = false, error = Resources2.Messages.fys() };

            // Only a target equal to one resource string, ignoring case, selects sheets; null or
            // any other value renames views.
            bool isSheets = target != null && target.Equals(Resources2.Messages.hpm(), StringComparison.OrdinalIgnoreCase);
            var results = new List<object>();

            // The transaction name includes target, and every rename in either branch shares this
            // one transaction.
            using (var t = new Transaction(doc, Resources2.Messages.ivu() + target))
            {
                t.Start();

                if (isSheets)
                {
                    var sheets = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSheet))
                        .Cast<ViewSheet>()
                        .ToList();

                    foreach (var sheet in sheets)
                    {
                        string oldName = sheet.Name;
                        // The filter is a case-sensitive substring test; a null or empty filter
                        // matches every name.
                        bool match = string.IsNullOrEmpty(filter) || oldName.Contains(filter);
                        if (!match) continue;

                        string newName = oldName;
                        // Replace is ordinal and case-sensitive and replaces every occurrence; a
                        // null replace falls back to a resource string.
                        if (!string.IsNullOrEmpty(find))
                            newName = newName.Replace(find, replace ?? Resources2.Messages.fft());

                        // For example, "Level 1" with find "Level", replace "L" and prefix "A-"
                        // becomes "A-L 1"; Trim then strips leading and trailing spaces from the
                        // combined name.
                        newName = (prefix + newName + suffix).Trim();
                        // Names that end up unchanged or blank are skipped and get no entry in
                        // results.
                        if (newName != oldName && !string.IsNullOrWhiteSpace(newName))
                        {
                            // Setting Name throws when Revit rejects the value; that sheet keeps
                            // its old name, gets no entry in results, and the loop continues.
                            try
                            {
                                sheet.Name = newName;
                                results.Add(new { id = ElementIdConverter.GetIdValue(sheet.Id), sheetNumber = sheet.SheetNumber, oldName, newName = newName });
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    // Only Undefined-type views and templates are excluded here, so sheets,
                    // schedules and other view kinds are also candidates in this branch.
                    var views = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .Where(v => v.ViewType != ViewType.Undefined && !v.IsTemplate)
                        .ToList();

                    foreach (var view in views)
                    {
                        string oldName = view.Name;
                        bool match = string.IsNullOrEmpty(filter) || oldName.Contains(filter);
                        if (!match) continue;

                        string newName = oldName;
                        if (!string.IsNullOrEmpty(find))
                            newName = newName.Replace(find, replace ?? Resources2.Messages.fft());

                        newName = (prefix + newName + suffix).Trim();
                        if (newName != oldName && !string.IsNullOrWhiteSpace(newName))
                        {
                            // A rejected view name is swallowed the same way: the view keeps its
                            // name and is left out of results.
                            try
                            {
                                view.Name = newName;
                                results.Add(new { id = ElementIdConverter.GetIdValue(view.Id), type = view.ViewType.ToString(), oldName, newName = newName });
                            }
                            catch { }
                        }
                    }
                }

                // Commit runs even when no name changed.
                t.Commit();
            }

            return new
            {
                success = true,
                target,
                modifiedCount = results.Count,
                results,
                message = Resources2.Messages.ivv() + results.Count + Resources2.Messages.fko() + target + Resources2.Messages.fwk()
            };
        }

        // ---------------------------------------------------------------------
        // 5. MASS CREATE NEW SHEETS FROM LIST
        // ---------------------------------------------------------------------
        /// <param name="doc">Active document</param>
        /// <param name="uiDoc">UIDocument</param>
        /// <param name="sheetNumbers">List of sheet numbers (e.g., ["A-101","A-102"])</param>
        /// <param name="sheetNames">List of sheet names (same order as numbers, optional)</param>
        /// <param name="titleblockName">Titleblock type name (optional, uses first available)</param>
        public static object CreateSheets(Document doc, UIDocument uiDoc,
            List<string> sheetNumbers, List<string> sheetNames, string titleblockName = null)
        {
            if (doc == null) return new { success = false, error = Resources2.Messages.fys() };
            // A null or empty number list fails before any titleblock lookup or transaction.
            if (sheetNumbers == null || sheetNumbers.Count == 0) return new { success = false, error = Resources2.Messages.ivw() };

            // Find titleblock type
            var titleblocks = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .ToList();

            // When no titleblock types are loaded, the id stays InvalidElementId and
            // ViewSheet.Create then makes sheets without a titleblock.
            ElementId titleblockTypeId = ElementId.InvalidElementId;
            if (titleblocks.Count > 0)
            {
                FamilySymbol tb = null;
                // The requested name is a case-sensitive substring match on the type name, and the
                // first type containing it wins; with no match or no name given, the first
                // collected type is used.
                if (!string.IsNullOrEmpty(titleblockName))
                    tb = titleblocks.FirstOrDefault(symbol => symbol.Name.Contains(titleblockName ?? Resources2.Messages.fft()));
                if (tb == null) tb = titleblocks[0];
                titleblockTypeId = tb.Id;
            }

            int createdCount = 0;
            var results = new List<object>();

            using (var t = new Transaction(doc, Resources2.Messages.ivx()))
            {
                t.Start();

                // Null or blank numbers are skipped silently; they still count in requested but
                // produce no entry in results.
                for (int i = 0; i < sheetNumbers.Count; i++)
                {
                    string number = sheetNumbers[i]?.Trim();
                    if (string.IsNullOrEmpty(number)) continue;

                    // Names pair with numbers by index. If sheetNames is null or shorter, the name
                    // is a resource string followed by the number, and a null entry inside the
                    // list leaves the name Revit assigned.
                    string name = (sheetNames != null && i < sheetNames.Count) ? sheetNames[i] : Resources2.Messages.ivy() + number;

                    ViewSheet newSheet = null;
                    try
                    {
                        // A failure while creating the sheet or setting its number or name is
                        // caught and recorded with the number and exception message, and the loop
                        // moves on to the next entry.
                        newSheet = ViewSheet.Create(doc, titleblockTypeId);
                        newSheet.SheetNumber = number;
                        if (!string.IsNullOrEmpty(name))
                            newSheet.Name = name;

                        createdCount++;
                        results.Add(new
                        {
                            id = ElementIdConverter.GetIdValue(newSheet.Id),
                            number = newSheet.SheetNumber,
                            name = newSheet.Name
                        });
                    }
                    catch (Exception ex)
                    {
                        if (newSheet != null && newSheet.IsValidObject)
                            doc.Delete(newSheet.Id);
                        results.Add(new { number, error = ex.Message });
                    }
                }

                t.Commit();
            }

            // success is true even when every creation failed; created and the per-entry errors
            // show the real outcome.
            return new
            {
                success = true,
                requested = sheetNumbers.Count,
                created = createdCount,
                sheets = results,
                message = Resources2.Messages.ivz() + createdCount + Resources2.Messages.iwa()
            };
        }

        // ---------------------------------------------------------------------
        // 6. MOVE VIEWPORT ON SHEET TO MATCH ANOTHER SHEET
        // ---------------------------------------------------------------------
        /// <param name="doc">Active document</param>
        /// <param name="uiDoc">UIDocument</param>
        /// <param name="referenceSheetId">The reference sheet (the one whose viewport position is used)</param>
        /// <param name="targetSheetIds">List of target sheets to apply the same viewport position</param>
        public static object AlignViewportsToSheet(Document doc, UIDocument uiDoc,
            long referenceSheetId, List<long> targetSheetIds)
        {
            if (doc == null) return new { success = false, error = Resources2.Messages.fys() };
            // Ids of zero or below are rejected before any lookup.
            if (referenceSheetId <= 0) return new { success = false, error = Resources2.Messages.iwb() };
            if (targetSheetIds == null || targetSheetIds.Count == 0) return new { success = false, error = Resources2.Messages.iwc() };

            // The long id goes through ElementIdConverter.Create before lookup; an element that is
            // missing or not a ViewSheet fails the call.
            var referenceSheet = doc.GetElement(ElementIdConverter.Create(referenceSheetId)) as ViewSheet;
            if (referenceSheet == null)
                return new { success = false, error = Resources2.Messages.iwd() + referenceSheetId + Resources2.Messages.iwe() };

            var viewports = referenceSheet.GetAllViewports();
            if (viewports.Count == 0)
                return new { success = false, error = Resources2.Messages.iwf() + referenceSheet.SheetNumber + Resources2.Messages.iwg() };

            // Only the first viewport returned for the reference sheet supplies the position, and
            // on each target sheet only its first viewport is moved.
            var refViewport = doc.GetElement(viewports.First()) as Viewport;
            if (refViewport == null)
                return new { success = false, error = Resources2.Messages.iwh() };

            // GetBoxCenter gives sheet coordinates in Revit's internal feet, and this same point
            // is applied to every target.
            XYZ referenceCenter = refViewport.GetBoxCenter();
            var results = new List<object>();

            using (var t = new Transaction(doc, Resources2.Messages.iwi()))
            {
                t.Start();

                foreach (long sheetId in targetSheetIds)
                {
                    // The reference sheet is skipped if it also appears among the targets, and ids
                    // that are not sheets or sheets with no viewports are skipped with no entry in
                    // results.
                    if (sheetId == referenceSheetId) continue;
                    var targetSheet = doc.GetElement(ElementIdConverter.Create(sheetId)) as ViewSheet;
                    if (targetSheet == null) continue;

                    var targetViewports = targetSheet.GetAllViewports();
                    if (targetViewports.Count == 0) continue;

                    var target = doc.GetElement(targetViewports.First()) as Viewport;
                    if (target == null) continue;

                    // A viewport whose move throws is skipped silently while the rest still
                    // proceed in the same transaction.
                    try
                    {
                        // Get old position
                        XYZ oldCenter = target.GetBoxCenter();
                        // Set new position
                        target.SetBoxCenter(referenceCenter);
                        // Positions are reported in meters, as feet times 0.3048 rounded to three
                        // places, so a center X of 2.0 ft is reported as 0.61.
                        results.Add(new
                        {
                            sheetId = ElementIdConverter.GetIdValue(targetSheet.Id),
                            sheetNumber = targetSheet.SheetNumber,
                            viewportId = ElementIdConverter.GetIdValue(target.Id),
                            oldPosition = new { x = Math.Round(oldCenter.X * FeetToMeters, 3), y = Math.Round(oldCenter.Y * FeetToMeters, 3) },
                            newPosition = new { x = Math.Round(referenceCenter.X * FeetToMeters, 3), y = Math.Round(referenceCenter.Y * FeetToMeters, 3) }
                        });
                    }
                    catch { }
                }

                t.Commit();
            }

            // updatedCount counts moved viewports only; skipped targets are not listed.
            return new
            {
                success = true,
                referenceSheet = referenceSheet.SheetNumber,
                updatedCount = results.Count,
                results,
                message = Resources2.Messages.iwj() + results.Count + Resources2.Messages.iwk() + referenceSheet.SheetNumber + Resources2.Messages.gdl()
            };
        }
    }
}
