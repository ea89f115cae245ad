/*
 * Reads a Revit document into a SheetViewCatalog. Sheets get their paper size from their title
 * block, while other printable views get a fixed A3 landscape size. Each item keeps its raw
 * parameter text and a built export file name, and the catalog also lists every ViewSheetSet with
 * the ids it holds. Element ids cross the API as ints. GetSheetSetViewIds and SaveSheetSetViews
 * look sets up by name ignoring case, matching the catalog's case-insensitive set map.
 * SaveSheetSetViews writes inside its own Transaction, so callers must not already hold an open
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Licensing;
using RalroLix.Publish.Models;
using ScheduleExport;

namespace RalroLix.Publish.Services
{
    public static class SheetViewCollectorService
    {
        /// <summary>
        /// Lấy dữ liệu danh sách Sheets, Views có thể in và Sheet Sets trong Project (PD-004)
        /// </summary>
        public static SheetViewCatalog CollectSheetViewCatalog(Document doc, NamingRuleConfig settings)
        {
            SheetViewCatalog data = new SheetViewCatalog();
            // A null document yields an empty catalog with blank project fields rather than an
            // error.
            if (doc == null) return data;

            // P20: Lấy thông tin dự án
            string projectName = doc.ProjectInformation?.Name ?? "Chưa xác định";
            // Missing project information falls back to the same placeholder text used below for
            // any absent sheet value.
            string projectNumber = doc.ProjectInformation?.Number ?? "Chưa xác định";
            
            data.ProjectName = projectName;
            data.ProjectNumber = projectNumber;

            // 1. Lấy danh sách Sheets
            FilteredElementCollector sheetCollector = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet));
            
            // Sorting uses string order of SheetNumber, not numeric order, so "A-10" comes before
            // "A-2".
            var sheetElements = sheetCollector.Cast<ViewSheet>()
                .Where(s => !s.IsTemplate)
                .OrderBy(s => s.SheetNumber)
                .ToList();

            // Collects parameter names from sheets only; view parameters never reach
            // AvailableParameters.
            HashSet<string> allParams = new HashSet<string>();

            foreach (var sheet in sheetElements)
            {
                // Detect Paper Size & Orientation bằng Title Block BBox (Requirement)
                PaperFormat psr = PaperSizeDetector.DetectSheetPaper(doc, sheet);

                string revisionValue = sheet.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION)?.AsString() ?? "Chưa xác định";

                SheetViewItem item = new SheetViewItem
                {
                    Id = ElementIdConverter.FromElementId(sheet.Id),
                    Number = sheet.SheetNumber ?? "Chưa xác định",
                    Name = sheet.Name ?? "Chưa xác định",
                    IsSheet = true,
                    CurrentRevision = revisionValue,
                    DetectedPaperSize = psr.PaperSize,
                    DetectedOrientation = psr.Orientation,
                    WidthMm = psr.WidthMm,
                    HeightMm = psr.HeightMm,
                    ProjectName = projectName,
                    ProjectNumber = projectNumber,
                    IsSelected = false
                };

                // === PD-009 T3: Lazy evaluation — CHỈ lưu raw parameter text, KHÔNG expand regex ===
                foreach (Parameter p in sheet.Parameters)
                {
                    if (p.Definition == null) continue;
                    string paramName = p.Definition.Name;
                    
                    // Thu thập metadata cho dropdown
                    if (!allParams.Contains(paramName))
                        allParams.Add(paramName);

                    // Lưu raw text thô (AsString hoặc AsValueString)
                    if (p.HasValue)
                    {
                        // AsString gives null for non-text storage types, so numbers, ids and the
                        // like fall back to their formatted display string.
                        string rawVal = p.AsString() ?? p.AsValueString();
                        if (!string.IsNullOrEmpty(rawVal))
                        {
                            // Empty values are not cached, and when two parameters share a
                            // definition name the one enumerated last wins.
                            item.ParameterCache[paramName] = rawVal;
                        }
                    }
                }

                // The file name is built only after the parameter cache is filled, so the item is
                // passed complete.
                item.CustomFileName = SheetNaming.BuildSheetName(settings, item, doc, sheet);

                data.Sheets.Add(item);
            }

            // 2. Lấy danh sách Views có thể in (không gồm Sheets và Schedules)
            FilteredElementCollector viewCollector = new FilteredElementCollector(doc)
                .OfClass(typeof(View));

            // Sheets and schedules are left out here because sheets were gathered above; views are
            // grouped by view type name, then ordered by name.
            var viewElements = viewCollector.Cast<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted && !(v is ViewSheet) && !(v is ViewSchedule))
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name)
                .ToList();

            foreach (var view in viewElements)
            {
                // Views have no title block to measure, so each gets a fixed A3 landscape size of
                // 420 by 297 mm and its view type name in place of a number.
                SheetViewItem item = new SheetViewItem
                {
                    Id = ElementIdConverter.FromElementId(view.Id),
                    Number = view.ViewType.ToString(),
                    Name = view.Name ?? "Chưa xác định",
                    IsSheet = false,
                    CurrentRevision = "Chưa xác định", // Views do not have current revisions
                    DetectedPaperSize = "A3",
                    DetectedOrientation = "Landscape",
                    WidthMm = 420.0,
                    HeightMm = 297.0,
                    ProjectName = projectName,
                    ProjectNumber = projectNumber,
                    IsSelected = false
                };
                
                // === PD-009 T3: Lazy evaluation — CHỈ lưu raw text ===
                // PD-016: SKIP custom parameters cho non-sheet elements (Views có nhiều element)
                foreach (Parameter p in view.Parameters)
                {
                    if (p.Definition == null) continue;
                    if (p.HasValue)
                    {
                        string rawVal = p.AsString() ?? p.AsValueString();
                        if (!string.IsNullOrEmpty(rawVal))
                        {
                            item.ParameterCache[p.Definition.Name] = rawVal;
                        }
                    }
                }

                item.CustomFileName = SheetNaming.BuildSheetName(settings, item, doc, view);
                
                data.Views.Add(item);
            }

            // 3. Lấy danh sách Sheet Sets (ViewSheetSet)
            var viewSheetSets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>()
                .OrderBy(s => s.Name)
                .ToList();

            // Both the names list and the map follow name order; because the map ignores case, two
            // sets whose names differ only by case share one entry, and the later one replaces the
            // earlier.
            data.ViewSheetSetNames = viewSheetSets.Select(s => s.Name).ToList();
            foreach (var sheetSet in viewSheetSets)
            {
                List<int> assignedSheetIds = new List<int>();
                // A set without views still gets a map entry, with an empty id list.
                if (sheetSet.Views != null)
                {
                    foreach (View v in sheetSet.Views)
                    {
                        // PD-026: Wrap ElementId -> int chuẩn (Anti-Leak)
                        assignedSheetIds.Add(ElementIdConverter.FromElementId(v.Id));
                    }
                }
                data.ViewSheetSetMap[sheetSet.Name] = assignedSheetIds;
            }

            data.AvailableParameters = allParams.OrderBy(p => p).ToList();

            return data;
        }

        /// <summary>
        /// Trả về danh sách Integer ID của các Sheets/Views nằm trong ViewSheetSet có tên [setName]
        /// </summary>
        public static List<int> GetSheetSetViewIds(Document doc, string setName)
        {
            List<int> sheetIds = new List<int>();
            // A null document, or a null or empty name, returns an empty list, and so does a name
            // that matches no set.
            if (doc == null || string.IsNullOrEmpty(setName)) return sheetIds;

            var viewSheetSets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>()
                .FirstOrDefault(s => s.Name.Equals(setName, StringComparison.OrdinalIgnoreCase));

            if (viewSheetSets != null && viewSheetSets.Views != null)
            {
                foreach (View v in viewSheetSets.Views)
                {
                    // PD-026: Wrap ElementId -> int chuẩn (Anti-Leak)
                    sheetIds.Add(ElementIdConverter.FromElementId(v.Id));
                }
            }
            return sheetIds;
        }

        /// <summary>
        /// Lưu danh sách ID Sheets/Views được chọn ra thành ViewSheetSet trong Revit Document (PD-020)
        /// </summary>
        public static bool SaveSheetSetViews(Document doc, string setName, List<int> selectedIds)
        {
            // Empty input returns false before any transaction starts, so nothing in the document
            // changes.
            if (doc == null || string.IsNullOrEmpty(setName) || selectedIds == null || selectedIds.Count == 0) return false;

            using (Transaction trans = new Transaction(doc, "Lưu Sheet Set Mới - RalroLix"))
            {
                trans.Start();
                try
                {
                    ViewSet newViewSet = new ViewSet();
                    // Ids that no longer resolve to a view are skipped without notice, so the
                    // saved set can hold fewer views than were selected.
                    foreach (int id in selectedIds)
                    {
                        Element el = doc.GetElement(new ElementId((long)id));
                        if (el is View v)
                        {
                            newViewSet.Insert(v);
                        }
                    }

                    ViewSheetSetting pmViewSheetSetting = doc.PrintManager.ViewSheetSetting;
                    
                    // Tìm ViewSheetSet đang có
                    ViewSheetSet targetSet = null;
                    // If the lookup throws, targetSet stays null and the save-as path below is
                    // taken.
                    try
                    {
                        targetSet = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewSheetSet))
                            .Cast<ViewSheetSet>()
                            .FirstOrDefault(s => s.Name.Equals(setName, StringComparison.OrdinalIgnoreCase));
                    }
                    catch { }

                    // An existing set, matched ignoring case, is made current and has its views
                    // replaced in place, keeping its stored name.
                    if (targetSet != null)
                    {
                        pmViewSheetSetting.CurrentViewSheetSet = targetSet;
                        pmViewSheetSetting.CurrentViewSheetSet.Views = newViewSet;
                        pmViewSheetSetting.Save();
                    }
                    else
                    {
                        // With no match, the chosen views go onto the current in-session set,
                        // which SaveAs then stores under setName.
                        pmViewSheetSetting.CurrentViewSheetSet.Views = newViewSet;
                        pmViewSheetSetting.SaveAs(setName);
                    }

                    trans.Commit();
                    return true;
                }
                catch
                {
                    // Any failure while building or saving rolls back every change made by this
                    // call and reports false.
                    trans.RollBack();
                    return false;
                }
            }
        }
    }
}
