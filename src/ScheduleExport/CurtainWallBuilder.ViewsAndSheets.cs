/*
 * Each public method takes the open Revit document, and for view work the UI document, and
 * performs one modelling or documentation step. It reports the outcome in a result object with a
 * Success flag and a readable Message rather than throwing. Lengths given in meters are divided by
 * 0.3048 to get the feet used internally before any geometry is built. Every model change runs in
 * its own transaction, committed on success and rolled back on any exception, so a failed call
 * leaves no partial elements. The view-based methods look up the target view in one order: an
 * explicit positive view id, then the UI's active view, then the document's active view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Licensing;
using RalroLix.MCP.Models;
using ElementId = Autodesk.Revit.DB.ElementId;
using FilteredElementCollector = Autodesk.Revit.DB.FilteredElementCollector;

namespace ScheduleExport
{
    public static partial class CurtainWallBuilder
    {
        /// <summary>Create a grid line with optional custom name. Coordinates in meters.</summary>
        public static McpGridResult CreateGridLine(
            Document doc, double startX, double startY, double endX, double endY, string name = null)
        {
            // Early exits fill Success and Message and return at once, so callers only ever need
            // to read the returned object.
            var result = new McpGridResult();
            if (doc == null) { result.Success = false; result.Message = "No document open"; return result; }

            // Meters to feet, e.g. 10 m becomes 32.808 ft.
            double fx = startX / FeetToMeters, fy = startY / FeetToMeters, tx = endX / FeetToMeters, ty = endY / FeetToMeters;
            var ptS = new XYZ(fx, fy, 0);
            var ptE = new XYZ(tx, ty, 0);

            // The threshold is in feet after conversion, so points closer than 0.01 ft (about 3
            // mm) are refused before any transaction opens, since a bound line needs two distinct
            // ends.
            if (ptS.DistanceTo(ptE) < 0.01) { result.Success = false; result.Message = "Grid start and end points are too close"; return result; }

            using (var t = new Transaction(doc, "MCP Create Grid"))
            {
                t.Start();
                try
                {
                    var line = Line.CreateBound(ptS, ptE);
                    // Grid.Create gives the grid a default name, and a custom name only replaces
                    // it below.
                    var grid = Grid.Create(doc, line);
                    if (grid == null) { t.RollBack(); result.Success = false; result.Message = "Failed to create grid (apply settings may reject it)"; return result; }

                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        string gname = name.Trim();
                        // Setting a name throws when it is rejected, for example when another grid
                        // already uses it, so the catch tries suffixed names instead.
                        try { grid.Name = gname; }
                        catch
                        {
                            // For a name "A" this tries "A_1" through "A_50" and stops at the
                            // first one accepted. If all are rejected, the grid keeps its default
                            // name and creation still counts as a success.
                            for (int suffix = 1; suffix <= 50; suffix++)
                            {
                                try { grid.Name = $"{gname}_{suffix}"; break; }
                                catch { continue; }
                            }
                        }
                    }

                    // The id and name are read after the commit, so the result reports the name
                    // that was actually kept.
                    t.Commit();
                    result.Success = true;
                    result.GridId = ElementIdConverter.LongValue(grid.Id);
                    result.Name = grid.Name;
                    result.Message = $"Created grid '{grid.Name}' (id {result.GridId}) from ({startX:F2}, {startY:F2}) to ({endX:F2}, {endY:F2}) m";
                }
                catch (Exception ex)
                {
                    // Any exception, including one from Line.CreateBound, discards the whole grid.
                    t.RollBack();
                    result.Success = false;
                    result.Message = "Grid creation failed: " + ex.Message;
                }
            }
            return result;
        }

        /// <summary>Export a view to a PNG image. Returns Base64 string.</summary>
        public static McpImageExportResult ExportViewImage(
            Document doc, UIDocument uiDoc, long? viewId = null, int pixelSize = 1920)
        {
            var result = new McpImageExportResult();
            if (doc == null) { result.Success = false; result.Message = "No document open"; return result; }

            View view = null;
            // Ids of zero or below are treated as not given. An id that exists but is not a view
            // also falls through to the active views.
            if (viewId.HasValue && viewId.Value > 0)
                view = doc.GetElement(ToElementId(viewId.Value)) as View;
            if (view == null && uiDoc != null)
                view = uiDoc.ActiveView;
            if (view == null)
                view = doc.ActiveView;

            if (view == null) { result.Success = false; result.Message = "No view to export."; return result; }

            result.ViewId = ElementIdConverter.LongValue(view.Id);
            result.ViewName = view.Name;

            // The size is clamped to 512–4096 pixels: a request of 8000 becomes 4096, and 100
            // becomes 512.
            int actualPixelSize = Math.Max(512, Math.Min(4096, pixelSize));
            result.PixelSize = actualPixelSize;

            // Exported images go to a shared subfolder of the user's temp directory, which is
            // created on first use.
            string tempDir = Path.Combine(Path.GetTempPath(), "RalroLix_MCP");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }

            // The path has no extension, and the tick count makes it unique per call, so repeated
            // exports of the same view do not overwrite each other.
            string tempFilePath = Path.Combine(tempDir, $"export_{ElementIdConverter.LongValue(view.Id)}_{DateTime.Now.Ticks}");

            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = tempFilePath,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = actualPixelSize
            };

            // Combined with SetOfViews, this limits the export to exactly this one view.
            options.SetViewsAndSheets(new List<ElementId> { view.Id });

            try
            {
                doc.ExportImage(options);

                // GetFileName gives the file name used for this view. If that file is not on disk,
                // the folder is scanned by prefix instead.
                string retrievedFileName = ImageExportOptions.GetFileName(doc, view.Id);
                string finalFilePath = null;

                if (File.Exists(retrievedFileName))
                {
                    finalFilePath = retrievedFileName;
                }
                else
                {
                    var di = new DirectoryInfo(tempDir);
                    // This matches every file whose name starts with the extensionless base name,
                    // and the newest by creation time is taken.
                    var files = di.GetFiles(Path.GetFileName(tempFilePath) + "*");
                    var latest = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(files, f => f.CreationTime));
                    if (latest != null)
                    {
                        finalFilePath = latest.FullName;
                    }
                }

                if (finalFilePath != null && File.Exists(finalFilePath))
                {
                    // The whole image is read into memory and Base64-encoded. The temp file is
                    // left in place, and its path is returned alongside.
                    byte[] bytes = File.ReadAllBytes(finalFilePath);
                    result.Base64Data = Convert.ToBase64String(bytes);
                    result.FilePath = finalFilePath;
                    result.Success = true;
                    result.Message = $"Exported view '{view.Name}' to image ({actualPixelSize}px resolution).";
                }
                else
                {
                    result.Success = false;
                    result.Message = "Image file not found after export.";
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Export failed: " + ex.Message;
            }

            return result;
        }

        /// <summary>Duplicate a view. Supports DuplicateWithDetailing, DuplicateAsDependent, Duplicate.</summary>
        public static McpDuplicateViewResult DuplicateView(
            Document doc, UIDocument uiDoc, long? viewId = null, string name = null, bool withDetailing = true, bool asDependent = false)
        {
            var result = new McpDuplicateViewResult();
            if (doc == null) { result.Success = false; result.Message = "No document open"; return result; }

            View view = null;
            if (viewId.HasValue && viewId.Value > 0)
                view = doc.GetElement(ToElementId(viewId.Value)) as View;
            if (view == null && uiDoc != null)
                view = uiDoc.ActiveView;
            if (view == null)
                view = doc.ActiveView;

            // This first test only checks plain duplication; the option actually chosen is checked
            // again below.
            if (view == null || !view.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
            {
                result.Success = false;
                result.Message = "No active view or view cannot be duplicated.";
                return result;
            }

            result.OriginalViewId = ElementIdConverter.LongValue(view.Id);

            // withDetailing takes precedence, and asDependent only counts when withDetailing is
            // false. With the defaults, the copy is made with detailing whenever that is allowed.
            ViewDuplicateOption option = withDetailing
                ? ViewDuplicateOption.WithDetailing
                : asDependent ? ViewDuplicateOption.AsDependent : ViewDuplicateOption.Duplicate;

            // If the requested mode is not allowed for this view, the code falls back to a plain
            // duplicate instead of failing.
            if (!view.CanViewBeDuplicated(option))
                option = ViewDuplicateOption.Duplicate;

            using (var t = new Transaction(doc, "MCP Duplicate View"))
            {
                t.Start();
                try
                {
                    ElementId newViewId = view.Duplicate(option);
                    var newView = doc.GetElement(newViewId) as View;

                    if (newView == null)
                    {
                        t.RollBack();
                        result.Success = false;
                        result.Message = "Duplication failed.";
                        return result;
                    }

                    // With no name given, the copy is called "<original> (Copy)".
                    string targetName = string.IsNullOrWhiteSpace(name) ? view.Name + " (Copy)" : name.Trim();
                    string baseName = targetName;
                    int suffix = 1;

                    // For a target "T" this tries "T", then "T_2" up to "T_50". The loop exits at
                    // suffix 51 before "T_51" is tried, and the view then keeps the name Revit
                    // gave it.
                    while (true)
                    {
                        try
                        {
                            newView.Name = baseName;
                            break;
                        }
                        catch
                        {
                            suffix++;
                            baseName = $"{targetName}_{suffix}";
                            if (suffix > 50) break;
                        }
                    }

                    t.Commit();

                    // The new view is activated only after the commit. A failure to switch is
                    // ignored, because the duplicate already exists.
                    if (uiDoc != null)
                    {
                        try { uiDoc.ActiveView = newView; } catch { }
                    }

                    result.Success = true;
                    result.NewViewId = ElementIdConverter.LongValue(newView.Id);
                    result.NewViewName = newView.Name;
                    result.Message = $"Duplicated view '{view.Name}' to '{newView.Name}' (id {result.NewViewId}).";
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    result.Success = false;
                    result.Message = "Duplicate view failed: " + ex.Message;
                }
            }

            return result;
        }

        /// <summary>Create a new sheet. Uses the first available titleblock type if none specified.</summary>
        public static McpSheetResult CreateSheet(
            Document doc, UIDocument uiDoc, string number = null, string name = null, string titleBlockType = null)
        {
            var result = new McpSheetResult();
            if (doc == null) { result.Success = false; result.Message = "No document open"; return result; }

            FamilySymbol tb = null;
            // This collects all title block types loaded in the project, in collector order.
            var titleBlocks = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();

            if (!string.IsNullOrWhiteSpace(titleBlockType))
            {
                // This is a case-insensitive substring match on either the family name or the type
                // name, and the first hit wins. For example, "A1" also matches a type named "A1
                // Metric".
                tb = titleBlocks.FirstOrDefault(t =>
                    t.FamilyName.IndexOf(titleBlockType, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.Name.IndexOf(titleBlockType, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // A missing or unmatched name falls back to the first title block. With none loaded,
            // InvalidElementId creates a sheet without one.
            if (tb == null && titleBlocks.Count > 0)
                tb = titleBlocks.First();

            ElementId tbId = tb != null ? tb.Id : ElementId.InvalidElementId;

            using (var t = new Transaction(doc, "MCP Create Sheet"))
            {
                t.Start();
                try
                {
                    var sheet = ViewSheet.Create(doc, tbId);
                    if (sheet == null) { t.RollBack(); result.Success = false; result.Message = "Failed to create sheet"; return result; }

                    if (!string.IsNullOrWhiteSpace(number))
                    {
                        // Errors setting the number or name are swallowed, such as a number
                        // already used by another sheet. The values Revit assigned then remain,
                        // and the result reads them back after the commit.
                        try { sheet.SheetNumber = number.Trim(); } catch { }
                    }

                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        try { sheet.Name = name.Trim(); } catch { }
                    }

                    t.Commit();

                    if (uiDoc != null)
                    {
                        try { uiDoc.ActiveView = sheet; } catch { }
                    }

                    result.Success = true;
                    result.SheetId = ElementIdConverter.LongValue(sheet.Id);
                    result.SheetNumber = sheet.SheetNumber;
                    result.SheetName = sheet.Name;
                    // The title block is reported as "Family: Type", or as "None" when the sheet
                    // has none.
                    result.TitleBlockName = tb != null ? (tb.FamilyName + ": " + tb.Name) : "None";
                    result.Message = $"Created sheet {sheet.SheetNumber} - {sheet.Name} (id {result.SheetId}).";
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    result.Success = false;
                    result.Message = "Create sheet failed: " + ex.Message;
                }
            }

            return result;
        }

        /// <summary>Place a view onto a sheet, optionally at a given location (meters).</summary>
        public static McpPlaceViewportResult PlaceViewport(
            Document doc, UIDocument uiDoc, long sheetId, long viewId, double? x = null, double? y = null)
        {
            // The requested ids are copied into the result even when a lookup fails, so the caller
            // can see what was asked for.
            var result = new McpPlaceViewportResult { SheetId = sheetId, ViewId = viewId };
            if (doc == null) { result.Success = false; result.Message = "No document open"; return result; }

            var sheet = doc.GetElement(ToElementId(sheetId)) as ViewSheet;
            if (sheet == null) { result.Success = false; result.Message = $"Sheet id {sheetId} not found."; return result; }

            var view = doc.GetElement(ToElementId(viewId)) as View;
            if (view == null) { result.Success = false; result.Message = $"View id {viewId} not found."; return result; }

            // Schedules are placed as schedule sheet instances and skip the viewport check below,
            // which applies only to ordinary views.
            bool isSchedule = view is ViewSchedule;
            result.IsSchedule = isSchedule;

            // The message names drafting views, but the check refuses any view Revit will not add
            // to this sheet.
            if (!isSchedule && !Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
            {
                result.Success = false;
                result.Message = $"View {view.Name} cannot be placed on sheet {sheet.SheetNumber} (drafting views cannot be placed).";
                return result;
            }

            using (var t = new Transaction(doc, "MCP Place View On Sheet"))
            {
                t.Start();
                try
                {
                    // Coordinates are in sheet space. A missing coordinate defaults to 1.5 ft for
                    // x or 1.0 ft for y, while a given one is converted, e.g. x = 0.42 m gives
                    // 1.378 ft.
                    double px = x.HasValue ? x.Value / FeetToMeters : 1.5;
                    double py = y.HasValue ? y.Value / FeetToMeters : 1.0;

                    XYZ point = new XYZ(px, py, 0);

                    // Passing the sheet id restricts the search to elements owned by this sheet,
                    // so only its own title block is found.
                    var titleBlock = new FilteredElementCollector(doc, sheet.Id)
                        .OfCategory(BuiltInCategory.OST_TitleBlocks)
                        .FirstOrDefault();
                    // The title block centre replaces the defaults only when neither coordinate
                    // was given. Supplying just one coordinate keeps the default for the other.
                    if (!x.HasValue && !y.HasValue && titleBlock != null)
                    {
                        BoundingBoxXYZ bb = titleBlock.get_BoundingBox(sheet);
                        if (bb != null)
                        {
                            // This is the midpoint of the box, e.g. corners (0, 0) and (2.76,
                            // 1.95) give (1.38, 0.975).
                            point = (bb.Min + bb.Max) * 0.5;
                        }
                    }

                    if (isSchedule)
                    {
                        var sheetInstance = ScheduleSheetInstance.Create(doc, sheet.Id, view.Id, point);
                        t.Commit();

                        // Switching to the sheet happens after the commit, and errors are ignored,
                        // so a placed view is still reported as a success.
                        if (uiDoc != null)
                        {
                            try { uiDoc.ActiveView = sheet; } catch { }
                        }

                        result.Success = true;
                        result.ViewportId = ElementIdConverter.LongValue(sheetInstance.Id);
                        result.Message = $"Placed schedule '{view.Name}' on sheet {sheet.SheetNumber} (id {result.ViewportId}).";
                    }
                    else
                    {
                        var vp = Viewport.Create(doc, sheet.Id, view.Id, point);
                        t.Commit();

                        if (uiDoc != null)
                        {
                            try { uiDoc.ActiveView = sheet; } catch { }
                        }

                        result.Success = true;
                        result.ViewportId = ElementIdConverter.LongValue(vp.Id);
                        result.Message = $"Placed viewport '{view.Name}' onto sheet {sheet.SheetNumber} (id {result.ViewportId}).";
                    }
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    result.Success = false;
                    result.Message = "Place view failed: " + ex.Message;
                }
            }

            return result;
        }

        /// <summary>Auto-dimension grids in plan. Coordinates in meters, offset in meters.</summary>
        public static McpDimensionResult CreateViewDimensions(
            Document doc, UIDocument uiDoc, long? viewId = null, double offsetMeters = 2.0)
        {
            var result = new McpDimensionResult();
            if (doc == null) { result.Success = false; result.Message = "No document open"; return result; }

            View view = null;
            if (viewId.HasValue && viewId.Value > 0)
                view = doc.GetElement(ToElementId(viewId.Value)) as View;
            if (view == null && uiDoc != null)
                view = uiDoc.ActiveView;
            if (view == null)
                view = doc.ActiveView;

            // Only these four plan types are accepted. Sections, elevations and 3D views are
            // refused.
            if (view == null || (view.ViewType != ViewType.FloorPlan && view.ViewType != ViewType.CeilingPlan && view.ViewType != ViewType.EngineeringPlan && view.ViewType != ViewType.AreaPlan))
            {
                result.Success = false;
                result.Message = "Auto-dimension grids requires an active plan view (Floor Plan, Ceiling Plan, Engineering Plan or Area Plan).";
                return result;
            }

            // Collecting with the view id keeps only grids visible in this view. Grids whose curve
            // is not a Line are dropped, because the projections below need a single straight
            // direction.
            var grids = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Grid))
                .Cast<Grid>()
                .Where(g => g.Curve is Line)
                .ToList();

            // This count spans all directions. Two grids that are not parallel pass here but
            // produce no dimension later.
            if (grids.Count < 2)
            {
                result.Success = false;
                result.Message = "Need at least 2 grid lines in the active view to auto-dimension.";
                return result;
            }

            // Grids are grouped by direction. Each grid joins the first group whose first member
            // it is parallel to; otherwise it starts a new group.
            var vertGroups = new List<List<Grid>>();
            foreach (var g in grids)
            {
                XYZ dir = ((Line)g.Curve).Direction.Normalize();
                List<Grid> matchingGroup = null;
                
                foreach (var vg in vertGroups)
                {
                    XYZ vgDir = ((Line)vg[0].Curve).Direction.Normalize();
                    // The absolute value makes grids drawn in opposite directions count as
                    // parallel. The 0.98 limit allows roughly 11 degrees between a grid and its
                    // group's first member.
                    if (Math.Abs(dir.DotProduct(vgDir)) > 0.98) // Parallel grids
                    {
                        matchingGroup = vg;
                        break;
                    }
                }

                if (matchingGroup != null)
                {
                    matchingGroup.Add(g);
                }
                else
                {
                    vertGroups.Add(new List<Grid> { g });
                }
            }

            int dimsCreated = 0;
            using (var t = new Transaction(doc, "MCP Auto Dimension Grids"))
            {
                t.Start();
                try
                {
                    foreach (var group in vertGroups)
                    {
                        // A single grid has nothing to measure against and is skipped. Two
                        // perpendicular grids therefore finish with success and zero dimensions.
                        if (group.Count < 2) continue;

                        // Centerline direction (e.g. horizontal axis pointing along X)
                        XYZ lineDir = ((Line)group[0].Curve).Direction.Normalize();
                        // Direction to build dimension line from bottom to top (perpendicular to lineDir)
                        XYZ perpDir = new XYZ(-lineDir.Y, lineDir.X, 0).Normalize();

                        // Sort grids by projecting their start points onto perpDir
                        var sorted = group.OrderBy(g =>
                        {
                            // Ordering by position across the grid direction puts the references
                            // in spatial order, so each segment measures neighbouring grids.
                            Line l = (Line)g.Curve;
                            return l.GetEndPoint(0).DotProduct(perpDir);
                        }).ToList();

                        // minProj is the furthest-back end of any grid in the group along lineDir.
                        // For example, ends at 0 and -5 ft along lineDir give -5.
                        double minProj = double.MaxValue;
                        foreach (var g in sorted)
                        {
                            Line l = (Line)g.Curve;
                            minProj = Math.Min(minProj, l.GetEndPoint(0).DotProduct(lineDir));
                            minProj = Math.Min(minProj, l.GetEndPoint(1).DotProduct(lineDir));
                        }

                        Line first = (Line)sorted[0].Curve;
                        XYZ firstStart = first.GetEndPoint(0);
                        double firstProj = firstStart.DotProduct(lineDir);
                        
                        // Extrapolate start point to minProj along lineDir
                        XYZ extrapolatedStart = firstStart + lineDir * (minProj - firstProj);

                        // Offset dimension line plane by offsetMeters (converted to feet)
                        double offsetFeet = offsetMeters / FeetToMeters;
                        // Moving back along lineDir puts the line outside every grid end. The
                        // default 2 m places it 6.562 ft before the furthest-back end.
                        XYZ dimLineStart = extrapolatedStart - lineDir * offsetFeet;
                        // From there the line runs along perpDir, crossing the grids at right
                        // angles, at a fixed length whatever the spacing of the group.
                        XYZ dimLineEnd = dimLineStart + perpDir * 100.0; // 100 ft long dimension line

                        Line dimLine = Line.CreateBound(dimLineStart, dimLineEnd);

                        var references = new ReferenceArray();
                        foreach (var g in sorted)
                        {
                            // Each reference points at the grid element itself, and the order
                            // follows the sorted list.
                            references.Append(new Reference(g));
                        }

                        // This makes one chained dimension per group, so n grids give n − 1
                        // segments.
                        Dimension dim = doc.Create.NewDimension(view, dimLine, references);
                        if (dim != null)
                        {
                            result.DimensionIds.Add(ElementIdConverter.LongValue(dim.Id));
                            dimsCreated++;
                        }

                        // Add a total dimension if there are at least 3 grids
                        if (sorted.Count > 2)
                        {
                            // With the default offset, the total line sits 6.562 + 3.281 = 9.843
                            // ft before the grid ends, outside the chained dimension.
                            XYZ totalStart = dimLineStart - lineDir * (1.0 / FeetToMeters); // offset by 1 meter
                            XYZ totalEnd = totalStart + perpDir * 100.0;
                            Line totalLine = Line.CreateBound(totalStart, totalEnd);
                            var totalRefs = new ReferenceArray();
                            totalRefs.Append(new Reference(sorted[0]));
                            totalRefs.Append(new Reference(sorted[sorted.Count - 1])); // Hits both extreme grids
                            
                            // For a group of 3 grids this adds a second dimension, so the group
                            // contributes 2 ids in all.
                            Dimension totalDim = doc.Create.NewDimension(view, totalLine, totalRefs);
                            if (totalDim != null)
                            {
                                result.DimensionIds.Add(ElementIdConverter.LongValue(totalDim.Id));
                                dimsCreated++;
                            }
                        }
                    }

                    // All groups share one transaction, so an exception in any group also rolls
                    // back the dimensions already made for the others.
                    t.Commit();
                    result.Success = true;
                    result.DimensionsCreated = dimsCreated;
                    result.Message = $"Created {dimsCreated} grid dimensions in view '{view.Name}'.";
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    result.Success = false;
                    result.Message = "Grid dimensioning failed: " + ex.Message;
                }
            }

            return result;
        }
    }
}
