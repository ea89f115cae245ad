/*
 * Batch-exports Revit sheets and views to PDF, DWG, DWF/DWFx, DGN, IFC, NWC, raster images and
 * XML. ExportSheets is the only entry point and runs in this order: argument and licence checks,
 * then the combined PDF and combined XML passes over every item at once, then a loop that runs
 * each chosen single-item format for one item at a time, and finally the optional HTML image
 * index. Each format has its own private Execute* helper, which throws on failure. ExportSheets
 * catches those exceptions and records them on the SheetViewItem objects as status text and
 * success/failed flags. Progress is reported through the caller's callback, and cancellation is
 * polled between stages and between items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Licensing;
using RalroLix.Publish.Models;
using Messages = Resources2.Messages;

namespace ScheduleExport
{
    /// <summary>
    /// Exports sheets and views to PDF, DWG, DWF, DGN, IFC, NWC, image and XML formats
    /// through the Revit native export APIs.
    /// </summary>
    public static class SheetExportService
    {
        /// <summary>
        /// Execute batch export for the given sheets/views and selected export formats.
        /// </summary>
        public static void ExportSheets(Document doc, List<SheetViewItem> items,
            ExportFormatType formats, ExportFormatSettings settings, string outputFolder,
            Action<ExportProgressEventArgs> progressCallback,
            Func<bool> isCancelledFunc)
        {
            // Nothing to do returns silently, with no progress callback, so a caller waiting for
            // IsCompleted gets no signal for a null document or an empty list.
            if (doc == null || items == null || items.Count == 0) return;

            // License check
            if (!LicenseGuard2.VerifyLicense())
                return;

            // CreateDirectory also builds any missing parent folders, so every Execute* helper can
            // assume outputFolder exists.
            if (!Directory.Exists(outputFolder))
                Directory.CreateDirectory(outputFolder);

            // total stays fixed at the item count. current is the 1-based position of the item
            // being processed and is used in the cancel and progress reports.
            int total = items.Count;
            // Stays 0 until the per-item loop starts, so a cancel before the first item reports 0
            // of total.
            int current = 0;

            // === PDF Combined Export ===
            if (formats.HasFlag(ExportFormatType.PDF) && settings.PdfCombineFiles)
            {
                // Cancellation is polled before each combined stage and before each item; a cancel
                // stops the run before the next unit of work starts, never during one.
                if (isCancelledFunc?.Invoke() == true) return;

                // During the combined pass CurrentIndex stays 0 and no CurrentItem is set, because
                // all items are exported in one Revit call.
                progressCallback?.Invoke(new ExportProgressEventArgs
                {
                    CurrentIndex = 0,
                    TotalCount = total,
                    StatusMessage = "正在进行合并 PDF IO 锁检查...",
                    IsCompleted = false
                });

                // Any failure here (version too low, file locked, Revit export error) marks every
                // item failed with the same message. The combined result is all-or-nothing.
                try
                {
                    // Checked here as well as inside ExecuteCombinedPdfExport, so the version
                    // error is thrown before the file name is built and the lock check runs.
                    EnsureSupportedRevitVersionForPdf(doc);

                    // When no name is given, the fixed default name is used. The .pdf suffix is
                    // added only when missing, case-insensitively, so "Set.PDF" is kept as is and
                    // "Set" becomes "Set.pdf".
                    string combinedFileName = string.IsNullOrEmpty(settings.PdfCombinedFileName)
                        ? "PublishSheets.pdf" : settings.PdfCombinedFileName;
                    if (!combinedFileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        combinedFileName += ".pdf";

                    // Only this exact path is checked for a lock; SanitizeExportFileName later
                    // strips the ".pdf" again before Revit builds the real name from it.
                    string combinedFilePath = Path.Combine(outputFolder, combinedFileName);
                    // IsFileLocked returns false for a file that does not exist, so only an
                    // existing file that cannot be opened exclusively stops the export.
                    if (IsFileLocked(combinedFilePath))
                        throw new IOException("无法完成合并 PDF 导出：目标文件 \"" + combinedFileName + "\" 正被其他进程或预览锁占用。请关闭所有已打开的相关 PDF 文件。");

                    // Success here only means doc.Export returned true without throwing. No output file
                    // is checked afterwards, unlike the per-item PDF path.
                    ExecuteCombinedPdfExport(doc, items, outputFolder, combinedFileName, settings);

                    // If per-item formats also run, the loop below rewrites every item's status
                    // from that item's own errors, so the values set here only last when the
                    // combined formats are the only ones chosen.
                    foreach (var item in items)
                    {
                        item.ProgressStatus = "成功";
                        item.IsSuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    foreach (var item in items)
                    {
                        item.ProgressStatus = "失败";
                        item.ErrorMessage = ex.Message;
                        item.IsFailed = true;
                    }
                }
            }

            // === XML Combined Export ===
            if (formats.HasFlag(ExportFormatType.XML) && (settings.XmlExportType == "合并" || settings.XmlExportType == "Document"))
            {
                // Combined XML ("合并" or "Document") writes one file for all items. On success no item status is
                // touched; only failure is recorded.
                if (isCancelledFunc?.Invoke() == true) return;

                try
                {
                    // The combined XML file name is fixed, so a repeat run overwrites the earlier
                    // file in the same folder.
                    ExecuteCombinedXmlExport(doc, items, outputFolder, "PublishSheets.xml", settings);
                }
                catch (Exception ex)
                {
                    // This failure text can also be replaced later by the per-item loop's own
                    // status for each item.
                    foreach (var item in items)
                    {
                        item.ProgressStatus = "失败";
                        item.ErrorMessage = "合并 XML 失败: " + ex.Message;
                        item.IsFailed = true;
                        item.IsSuccess = false;
                    }
                }
            }

            // If no single-item formats (non-PDF or non-combined XML), skip
            bool hasSingleItemFormats =
                formats.HasFlag(ExportFormatType.PDF) && !settings.PdfCombineFiles ||
                formats.HasFlag(ExportFormatType.DWG) ||
                formats.HasFlag(ExportFormatType.DWF) ||
                formats.HasFlag(ExportFormatType.DGN) ||
                formats.HasFlag(ExportFormatType.IFC) ||
                formats.HasFlag(ExportFormatType.NWC) ||
                formats.HasFlag(ExportFormatType.IMG) ||
                formats.HasFlag(ExportFormatType.XML) && (settings.XmlExportType == "分散" || settings.XmlExportType == "Fragments");

            // Operator precedence makes each "&&" bind before "||", so PDF counts only when not
            // combined and XML only in separate ("分散" or "Fragments") mode. With only combined formats chosen,
            // the run ends here with a completion report.
            if (!hasSingleItemFormats)
            {
                progressCallback?.Invoke(new ExportProgressEventArgs
                {
                    CurrentIndex = total,
                    TotalCount = total,
                    StatusMessage = "全部导出完成",
                    IsCompleted = true
                });
                return;
            }

            // === Per-sheet/view exports ===
            var allExportedImages = new List<(SheetViewItem item, string filePath)>();
            
            // Items are processed in list order, and each item runs every chosen format before the
            // next item starts.
            for (int i = 0; i < items.Count; i++)
            {
                // A cancel ends the whole method: the HTML index is not written and the final
                // "全部导出完成" report is not sent; instead a completed report with the cancel text is
                // sent.
                if (isCancelledFunc?.Invoke() == true)
                {
                    progressCallback?.Invoke(new ExportProgressEventArgs
                    {
                        CurrentIndex = current,
                        TotalCount = total,
                        StatusMessage = "用户取消导出",
                        IsCompleted = true
                    });
                    return;
                }

                var item = items[i];
                // Example: the third of five items reports "正在处理 3/5: ..." with CurrentIndex 3.
                current = i + 1;

                item.IsExporting = true;
                item.ProgressStatus = "正在导出...";
                progressCallback?.Invoke(new ExportProgressEventArgs
                {
                    CurrentIndex = current,
                    TotalCount = total,
                    StatusMessage = $"正在处理 {current}/{total}: {item.FullDisplayName}",
                    CurrentItem = item,
                    IsCompleted = false
                });

                // The same id is passed as a single value to PDF, IFC, NWC, IMG and XML, and as a
                // one-element list to DWG, DWF and DWG, which take collections.
                var elementId = ElementIdConverter.Create(item.Id);
                var singleIds = new List<ElementId> { elementId };

                // A custom file name wins. Otherwise the display name goes through
                // SheetNaming.SanitizeFileName, and every format helper appends its own extension
                // to this base name.
                string baseFileName = string.IsNullOrEmpty(item.CustomFileName)
                    ? SheetNaming.SanitizeFileName(item.FullDisplayName)
                    : item.CustomFileName;
                // Errors are collected per format instead of thrown, so one failing format (for
                // example DWG) does not stop the other formats for the same item.
                var itemErrors = new List<string>();

                // === PDF Per-Item ===
                if (formats.HasFlag(ExportFormatType.PDF) && !settings.PdfCombineFiles)
                {
                    try
                    {
                        ExecutePdfExport(doc, item, elementId, outputFolder, baseFileName, settings);
                    }
                    catch (Exception ex)
                    {
                        itemErrors.Add("PDF: " + ex.Message);
                    }
                }

                // === DWG Export ===
                if (formats.HasFlag(ExportFormatType.DWG))
                {
                    try
                    {
                        ExecuteDwgExport(doc, singleIds, outputFolder, baseFileName, settings);
                    }
                    catch (Exception ex)
                    {
                        itemErrors.Add("DWG: " + ex.Message);
                    }
                }

                // === DWF Export ===
                if (formats.HasFlag(ExportFormatType.DWF))
                {
                    try
                    {
                        ExecuteDwfExport(doc, singleIds, outputFolder, baseFileName, settings);
                    }
                    catch (Exception ex)
                    {
                        itemErrors.Add("DWF: " + ex.Message);
                    }
                }

                // === DGN Export ===
                if (formats.HasFlag(ExportFormatType.DGN))
                {
                    try
                    {
                        ExecuteDgnExport(doc, singleIds, outputFolder, baseFileName, settings);
                    }
                    catch (Exception ex)
                    {
                        itemErrors.Add("DGN: " + ex.Message);
                    }
                }

                // === IFC Export ===
                if (formats.HasFlag(ExportFormatType.IFC))
                {
                    try
                    {
                        ExecuteIfcExport(doc, elementId, outputFolder, baseFileName, settings);
                    }
                    catch (Exception ex)
                    {
                        itemErrors.Add("IFC: " + ex.Message);
                    }
                }

                // === NWC Export ===
                if (formats.HasFlag(ExportFormatType.NWC))
                {
                    try
                    {
                        ExecuteNwcExport(doc, elementId, outputFolder, baseFileName, settings);
                    }
                    catch (Exception ex)
                    {
                        itemErrors.Add("NWC: " + ex.Message);
                    }
                }

                // === IMG Export ===
                if (formats.HasFlag(ExportFormatType.IMG))
                {
                    try
                    {
                        // A null or empty path is not an error; that image is just left out of the
                        // HTML index.
                        string? exportedPath = ExecuteImgExport(doc, elementId, outputFolder, baseFileName, settings);
                        if (!string.IsNullOrEmpty(exportedPath))
                            allExportedImages.Add((item, exportedPath));
                    }
                    catch (Exception ex)
                    {
                        itemErrors.Add("IMG: " + ex.Message);
                    }
                }

                // === XML Per-Item ===
                if (formats.HasFlag(ExportFormatType.XML) && (settings.XmlExportType == "分散" || settings.XmlExportType == "Fragments"))
                {
                    try
                    {
                        ExecuteXmlExport(doc, item, elementId, outputFolder, baseFileName, settings);
                    }
                    catch (Exception ex)
                    {
                        itemErrors.Add("XML: " + ex.Message);
                    }
                }

                // The result is decided only from this loop's errors, replacing any status or
                // message set by the combined passes above.
                item.IsExporting = false;
                // Both flags are set in each branch, so an item never ends up marked both
                // succeeded and failed after this point.
                if (itemErrors.Count == 0)
                {
                    item.ProgressStatus = "成功";
                    item.IsSuccess = true;
                    item.IsFailed = false;
                    item.ErrorMessage = string.Empty;
                }
                else
                {
                    item.ProgressStatus = "失败";
                    // The message keeps the format order of the checks above. Example: PDF and DWG
                    // failing gives "PDF: <message>; DWG: <message>".
                    item.ErrorMessage = string.Join("; ", itemErrors);
                    item.IsFailed = true;
                    item.IsSuccess = false;
                }
            }

            // === Generate Combined Image HTML List if requested ===
            if (formats.HasFlag(ExportFormatType.IMG) && settings.ImgCombineHtml && allExportedImages.Count > 0)
            {
                // The index is built only from images that really exported. An error while writing
                // it is swallowed and changes no item status.
                try
                {
                    ExecuteCombinedHtmlExport(doc, allExportedImages, outputFolder, settings.ImgHtmlFileName, settings);
                }
                catch { }
            }

            // Sent only when the loop completes without a cancel.
            progressCallback?.Invoke(new ExportProgressEventArgs
            {
                CurrentIndex = total,
                TotalCount = total,
                StatusMessage = "全部导出完成",
                IsCompleted = true
            });
        }

        // ========== PDF Export ==========

        private static void ExecutePdfExport(Document doc, SheetViewItem item,
            ElementId viewId, string outputFolder, string fileName,
            ExportFormatSettings settings)
        {
            // Per-item PDF: Revit writes the file, then any file it names differently is renamed
            // to <safeName>.pdf, so each item ends up with a predictable name.
            EnsureSupportedRevitVersionForPdf(doc);

            // Example: "A101.pdf" becomes "A101". A name made only of an extension, such as
            // ".pdf", becomes empty and falls back to "Document".
            string safeName = SanitizeExportFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "Document";
            string targetPdfPath = Path.Combine(outputFolder, safeName + ".pdf");
            
            // The lock is checked before the export so that an open preview fails fast instead of
            // after Revit has rendered the sheet.
            if (IsFileLocked(targetPdfPath))
                throw new IOException($"无法导出 PDF：目标文件 \"{Path.GetFileName(targetPdfPath)}\" 正被其他进程或预览锁占用。请关闭所有已打开的相关 PDF 文件。");

            // StopOnError = false asks Revit to keep going past problems inside a view. Combine =
            // false gives one file for this single view.
            var pdfOptions = new PDFExportOptions
            {
                FileName = safeName,
                Combine = false,
                HideCropBoundaries = settings.PdfHideCropBoundaries,
                HideReferencePlane = settings.PdfHideRefWorkPlanes,
                HideScopeBoxes = settings.PdfHideScopeBoxes,
                HideUnreferencedViewTags = settings.PdfHideUnreferencedViewTags,
                MaskCoincidentLines = settings.PdfRegionEdgesMaskCoincidentLines,
                ReplaceHalftoneWithThinLines = settings.PdfReplaceHalftoneWithThinLines,
                AlwaysUseRaster = !settings.PdfVectorProcessing,
                StopOnError = false,
                ViewLinksInBlue = settings.PdfViewLinksInBlue
            };

            // Paper format and orientation
            if (item != null && item.IsSheet)
            {
                // Paper size and orientation come from the title block via PaperSizeDetector
                // unless the item has its own size or orientation, which take priority.
                var sheet = doc.GetElement(viewId) as ViewSheet;
                var titleBlock = PaperSizeDetector.DetectSheetPaper(doc, sheet);
                
                // An empty custom value counts as unset, so "" falls back to the detected size.
                string paperSize = !string.IsNullOrEmpty(item.CustomPaperSize) ? item.CustomPaperSize : titleBlock.PaperSize;
                string orientation = !string.IsNullOrEmpty(item.CustomOrientation) ? item.CustomOrientation : titleBlock.Orientation;

                // A size text that GetExportPaperFormat cannot match becomes
                // ExportPaperFormat.Default.
                pdfOptions.PaperFormat = GetExportPaperFormat(paperSize);
                // "竖向" or "Portrait" (the detector's word) gives portrait; any other value,
                // including empty, gives landscape.
                pdfOptions.PaperOrientation = string.Equals(orientation, "竖向", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(orientation, "Portrait", StringComparison.OrdinalIgnoreCase)
                    ? PageOrientationType.Portrait
                    : PageOrientationType.Landscape;
            }
            else
            {
                // Views use the default paper format
                pdfOptions.PaperFormat = ExportPaperFormat.Default;
                // Views never use the orientation fields, even if the item carries custom values.
                pdfOptions.PaperOrientation = PageOrientationType.Auto;
            }

            // Color
            if (settings.PdfColors == "彩色" || settings.PdfColors == "Color")
                pdfOptions.ColorDepth = ColorDepthType.Color;
            else if (settings.PdfColors == "灰度" || settings.PdfColors == "Grayscale" || settings.PdfColors == "Gray Scale")
                pdfOptions.ColorDepth = ColorDepthType.GrayScale;
            else
                pdfOptions.ColorDepth = ColorDepthType.BlackLine;

            // Resolution / Raster Quality
            if (settings.PdfRasterQuality == "低 / Low" || settings.PdfRasterQuality == "Low") pdfOptions.RasterQuality = RasterQualityType.Low;
            else if (settings.PdfRasterQuality == "中 / Medium" || settings.PdfRasterQuality == "Medium") pdfOptions.RasterQuality = RasterQualityType.Medium;
            else if (settings.PdfRasterQuality == Messages.PresentationQuality()) pdfOptions.RasterQuality = RasterQualityType.Presentation;
            else pdfOptions.RasterQuality = RasterQualityType.High;

            // Placement & Scaling
            pdfOptions.PaperPlacement = settings.PdfCenter ? PaperPlacementType.Center : PaperPlacementType.LowerLeft;
            // The zoom percentage is applied only in Zoom mode. With fit-to-page any configured
            // percentage is ignored.
            pdfOptions.ZoomType = settings.PdfFitToPage ? ZoomType.FitToPage : ZoomType.Zoom;

            if (!settings.PdfFitToPage)
            {
                pdfOptions.ZoomPercentage = settings.PdfZoomPercent;
            }

            // Zero offsets are skipped, which leaves Revit's own origin offsets in place.
            if (settings.PdfOffsetX != 0) pdfOptions.OriginOffsetX = settings.PdfOffsetX;
            if (settings.PdfOffsetY != 0) pdfOptions.OriginOffsetY = settings.PdfOffsetY;

            #region Raw PDF Export Strategy
            // A list of PDFs taken before the export. Comparing it with the list taken after it
            // tells which file Revit just created, whatever name Revit chose.
            var existingPdfFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(outputFolder))
            {
                foreach (var f in Directory.GetFiles(outputFolder, "*.pdf"))
                {
                    existingPdfFiles.Add(f);
                }
            }

            // Initiate Raw Revit Native PDF export
            var viewsToExport = new List<ElementId> { viewId };
            // Revit writes into outputFolder and picks the final file name from the options.
            doc.Export(outputFolder, viewsToExport, pdfOptions);

            // If Revit overwrote an existing file with the same path, it does not count as new, so
            // no rename happens and the check at the end still passes because the target exists.
            if (Directory.Exists(outputFolder))
            {
                // Identify the newly generated file dynamically based on Last Write UTC time
                var newPdfFiles = Directory.GetFiles(outputFolder, "*.pdf")
                    .Where(f => !existingPdfFiles.Contains(f))
                    .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                    .ToList();
                    
                // With several new files only the newest is renamed; the others are left in the
                // folder.
                if (newPdfFiles.Count > 0)
                {
                    string newlyGeneratedFile = newPdfFiles[0];
                    // The comparison ignores case because Windows paths do too. This avoids a
                    // needless delete-then-move of the file onto itself.
                    if (!string.Equals(newlyGeneratedFile, targetPdfPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(targetPdfPath))
                        {
                            if (IsFileLocked(targetPdfPath))
                                throw new IOException($"无法导出 PDF：目标文件 \"{Path.GetFileName(targetPdfPath)}\" 正被其他进程或预览锁占用。请关闭所有已打开的相关 PDF 文件。");
                            // The old target is deleted first because File.Move fails when the
                            // destination already exists.
                            File.Delete(targetPdfPath);
                        }
                        File.Move(newlyGeneratedFile, targetPdfPath);
                    }
                }
            }

            // This final check is what makes the method fail when Revit produced no file at all,
            // since doc.Export does not throw in that case.
            if (!File.Exists(targetPdfPath))
                throw new IOException("Revit 原生原始 PDF 导出失败: " + Path.GetFileName(targetPdfPath) + " 无法导出。");
            #endregion
        }

        /// <summary>
        /// Exports every item into one PDF with a single Revit call. The caller supplies the file
        /// name with its ".pdf" suffix, which is stripped again below before Revit uses it.
        /// </summary>
        private static void ExecuteCombinedPdfExport(Document doc, List<SheetViewItem> items,
            string outputFolder, string fileName, ExportFormatSettings settings)
        {
            EnsureSupportedRevitVersionForPdf(doc);

            // The element ids keep the order of items, which sets the page order Revit receives.
            var elementIds = items.Select(x => ElementIdConverter.Create(x.Id)).ToList();

            string safeName = SanitizeExportFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "Document";

            var pdfOptions = new PDFExportOptions
            {
                FileName = safeName,
                Combine = true,
                HideCropBoundaries = settings.PdfHideCropBoundaries,
                HideReferencePlane = settings.PdfHideRefWorkPlanes,
                HideScopeBoxes = settings.PdfHideScopeBoxes,
                HideUnreferencedViewTags = settings.PdfHideUnreferencedViewTags,
                MaskCoincidentLines = settings.PdfRegionEdgesMaskCoincidentLines,
                ReplaceHalftoneWithThinLines = settings.PdfReplaceHalftoneWithThinLines,
                AlwaysUseRaster = !settings.PdfVectorProcessing,
                StopOnError = false,
                ViewLinksInBlue = settings.PdfViewLinksInBlue
            };

            // Paper format
            var firstSheet = items.FirstOrDefault(x => x.IsSheet);
            // The paper size of the first sheet in the list is applied to every page. Orientation
            // is left to Revit (Auto) even when items set their own orientation.
            if (firstSheet != null)
            {
                var sheetId = ElementIdConverter.Create(firstSheet.Id);
                var sheet = doc.GetElement(sheetId) as ViewSheet;
                var titleBlock = PaperSizeDetector.DetectSheetPaper(doc, sheet);
                string paperSize = !string.IsNullOrEmpty(firstSheet.CustomPaperSize) ? firstSheet.CustomPaperSize : titleBlock.PaperSize;
                pdfOptions.PaperFormat = GetExportPaperFormat(paperSize);
                // Unlike the per-item path, a custom orientation is not used here.
                pdfOptions.PaperOrientation = PageOrientationType.Auto;
            }
            else
            {
                // Views only: default paper format
                pdfOptions.PaperFormat = ExportPaperFormat.Default;
                pdfOptions.PaperOrientation = PageOrientationType.Auto;
            }

            // Color & Raster
            if (settings.PdfColors == "彩色" || settings.PdfColors == "Color")
                pdfOptions.ColorDepth = ColorDepthType.Color;
            else if (settings.PdfColors == "灰度" || settings.PdfColors == "Grayscale" || settings.PdfColors == "Gray Scale")
                pdfOptions.ColorDepth = ColorDepthType.GrayScale;
            else
                pdfOptions.ColorDepth = ColorDepthType.BlackLine;

            if (settings.PdfRasterQuality == "低 / Low" || settings.PdfRasterQuality == "Low") pdfOptions.RasterQuality = RasterQualityType.Low;
            else if (settings.PdfRasterQuality == "中 / Medium" || settings.PdfRasterQuality == "Medium") pdfOptions.RasterQuality = RasterQualityType.Medium;
            else if (settings.PdfRasterQuality == Messages.PresentationQuality()) pdfOptions.RasterQuality = RasterQualityType.Presentation;
            else pdfOptions.RasterQuality = RasterQualityType.High;

            pdfOptions.PaperPlacement = settings.PdfCenter ? PaperPlacementType.Center : PaperPlacementType.LowerLeft;
            pdfOptions.ZoomType = settings.PdfFitToPage ? ZoomType.FitToPage : ZoomType.Zoom;

            if (!settings.PdfFitToPage)
            {
                pdfOptions.ZoomPercentage = settings.PdfZoomPercent;
            }

            if (settings.PdfOffsetX != 0) pdfOptions.OriginOffsetX = settings.PdfOffsetX;
            if (settings.PdfOffsetY != 0) pdfOptions.OriginOffsetY = settings.PdfOffsetY;

            // No lock or file-existence check follows, so any failure is visible only through an
            // exception or a false result from Revit.
            if (!doc.Export(outputFolder, elementIds, pdfOptions))
                throw new IOException("合并 PDF 导出失败: " + safeName + " 无法导出。");
        }



        // ========== Format Mapping Helpers ==========

        private static ExportPaperFormat GetExportPaperFormat(string? size)
        {
            // Maps free-form size text to a Revit paper format. Null, empty or whitespace gives
            // Default.
            if (string.IsNullOrWhiteSpace(size)) return ExportPaperFormat.Default;
            // Trimming and upper-casing make the match ignore case and surrounding spaces, so
            // every key must match the upper-cased text.
            var s = size.Trim().ToUpperInvariant();

            // Keys are tested in this order with Contains, and the first match wins. When one key
            // is a substring of another, the longer key must come first or the shorter one will
            // capture it.
            if (s.Contains(Messages.PaperKeyAnsiE())) return ExportPaperFormat.ANSI_E;
            if (s.Contains(Messages.PaperKeyAnsiD())) return ExportPaperFormat.ANSI_D;
            if (s.Contains(Messages.PaperKeyAnsiC())) return ExportPaperFormat.ANSI_C;
            if (s.Contains(Messages.PaperKeyAnsiB())) return ExportPaperFormat.ANSI_B;
            if (s.Contains(Messages.PaperKeyAnsiA())) return ExportPaperFormat.ANSI_A;
            if (s.Contains(Messages.PaperKeyIsoB4())) return ExportPaperFormat.ISO_B4;
            if (s.Contains(Messages.PaperKeyIsoB3())) return ExportPaperFormat.ISO_B3;
            if (s.Contains(Messages.PaperKeyIsoB2())) return ExportPaperFormat.ISO_B2;
            if (s.Contains(Messages.PaperKeyIsoB1())) return ExportPaperFormat.ISO_B1;
            if (s.Contains(Messages.PaperKeyIsoA0())) return ExportPaperFormat.ISO_A0;
            if (s.Contains(Messages.PaperKeyIsoA1())) return ExportPaperFormat.ISO_A1;
            if (s.Contains(Messages.PaperKeyIsoA2())) return ExportPaperFormat.ISO_A2;
            if (s.Contains(Messages.PaperKeyIsoA3())) return ExportPaperFormat.ISO_A3;
            if (s.Contains(Messages.PaperKeyIsoA4())) return ExportPaperFormat.ISO_A4;
            if (s.Contains(Messages.PaperKeyArchE1())) return ExportPaperFormat.ARCH_E1;
            if (s.Contains(Messages.PaperKeyArchE2())) return ExportPaperFormat.ARCH_E2;
            if (s.Contains(Messages.PaperKeyArchE3())) return ExportPaperFormat.ARCH_E3;
            if (s.Contains(Messages.PaperKeyArchE())) return ExportPaperFormat.ARCH_E;
            if (s.Contains(Messages.PaperKeyArchD())) return ExportPaperFormat.ARCH_D;
            if (s.Contains(Messages.PaperKeyArchC())) return ExportPaperFormat.ARCH_C;
            if (s.Contains(Messages.PaperKeyArchB())) return ExportPaperFormat.ARCH_B;
            if (s.Contains(Messages.PaperKeyArchA())) return ExportPaperFormat.ARCH_A;

            // Text that contains none of the keys falls back to Default rather than failing.
            return ExportPaperFormat.Default;
        }

        // ========== DWG Export ==========

        private static void ExecuteDwgExport(Document doc, ICollection<ElementId> viewIds,
            string outputFolder, string fileName, ExportFormatSettings settings)
        {
            // DWG export for the given views into <safeName>.dwg, with colour mode and AutoCAD
            // file version taken from settings.
            string safeName = SanitizeExportFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "Document";

            // The lock check uses the name with ".dwg" added, which assumes Revit writes the file
            // under exactly that name.
            string targetDwgPath = Path.Combine(outputFolder, safeName + ".dwg");
            if (IsFileLocked(targetDwgPath))
                throw new IOException($"无法导出 DWG：目标文件 \"{Path.GetFileName(targetDwgPath)}\" 正被其他进程或预览锁占用。请关闭所有已打开的相关 DWG 文件。");

            // MergedViews is the opposite of "export views on sheets as links": links off means
            // the sheet's views are merged into one file.
            var dwgOptions = new DWGExportOptions
            {
                MergedViews = !settings.DwgExportViewsOnSheetsAsLinks,
                ExportingAreas = true
            };

            // Only the exact text "彩色" selects index colours; every other value, including empty,
            // gives true colour.
            if (settings.DwgColorMode == "彩色")
                dwgOptions.Colors = ExportColorMode.IndexColors;
            else
                dwgOptions.Colors = ExportColorMode.TrueColor;

            // DWG version
            if (settings.DwgVersion == "2018/2019/2020/2021/2022/2023")
                dwgOptions.FileVersion = ACADVersion.R2018;
            else if (settings.DwgVersion == "2013/2014/2015/2016/2017")
                dwgOptions.FileVersion = ACADVersion.R2013;
            else if (settings.DwgVersion == "2007/2008/2009/2010/2011/2012")
                dwgOptions.FileVersion = ACADVersion.R2007;
            else
                dwgOptions.FileVersion = ACADVersion.R2010;

            // Revit appends the extension itself, so safeName is passed without one.
            if (!doc.Export(outputFolder, safeName, viewIds, dwgOptions))
                throw new IOException("DWG 导出失败: " + safeName + " 无法导出。");
        }

        // ========== DWF Export ==========

        private static void ExecuteDwfExport(Document doc, ICollection<ElementId> viewIds,
            string outputFolder, string fileName, ExportFormatSettings settings)
        {
            // Collect the printable views
            var viewSet = new ViewSet();
            // Only views that can be printed are kept. Ids that are not views, or cannot be
            // printed, are dropped without any message.
            foreach (var vid in viewIds)
            {
                if (doc.GetElement(vid) is View v && v.CanBePrinted)
                    viewSet.Insert(v);
            }
            // An empty set is an error so the item is marked failed instead of silently producing
            // nothing.
            if (viewSet.Size == 0)
                throw new InvalidOperationException("DWF 导出不兼容 图纸 (Sheets)，该对象为空。");

            string safeName = SanitizeExportFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "Document";

            // "dwfx" in any case selects DWFx; any other value exports classic DWF.
            if (string.Equals(settings.DwfFormat, "dwfx", StringComparison.OrdinalIgnoreCase))
            {
                var dwfxOptions = new DWFXExportOptions
                {
                    MergedViews = settings.DwfCombineFiles,
                    ExportObjectData = settings.DwfExportElementProperties,
                    CropBoxVisible = settings.DwfCropboxVisible,
                    ImageFormat = (settings.DwfImageFormat == "png" || settings.DwfImageFormat == "Lossless") ? DWFImageFormat.Lossless : DWFImageFormat.Lossy
                };


                // The two option classes get identical settings; only the output container
                // differs. "png" or "Lossless" selects lossless images and everything else lossy.
                if (!doc.Export(outputFolder, safeName, viewSet, dwfxOptions))
                    throw new IOException("DWFx 导出失败: " + safeName + " 无法导出。");
            }
            else
            {
                var dwfOptions = new DWFExportOptions
                {
                    MergedViews = settings.DwfCombineFiles,
                    ExportObjectData = settings.DwfExportElementProperties,
                    CropBoxVisible = settings.DwfCropboxVisible,
                    ImageFormat = (settings.DwfImageFormat == "png" || settings.DwfImageFormat == "Lossless") ? DWFImageFormat.Lossless : DWFImageFormat.Lossy
                };

                if (!doc.Export(outputFolder, safeName, viewSet, dwfOptions))
                    throw new IOException("DWF 导出失败: " + safeName + " 无法导出。");
            }
        }

        // ========== DGN Export ==========

        private static void ExecuteDgnExport(Document doc, ICollection<ElementId> viewIds,
            string outputFolder, string fileName, ExportFormatSettings settings)
        {
            // DGN uses Revit's default options; none of the settings are applied here.
            string safeName = SanitizeExportFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "Document";

            var dgnOptions = new DGNExportOptions();
            // DGN export in Revit API takes (directory, fileName, elementIds, options)
            if (!doc.Export(outputFolder, safeName, viewIds, dgnOptions))
                throw new IOException("DGN 导出失败: " + safeName + " 无法导出。");
        }

        // ========== IFC Export ==========

        private static void ExecuteIfcExport(Document doc, ElementId viewId,
            string outputFolder, string fileName, ExportFormatSettings settings)
        {
            // The space boundary level stays 0 unless the setting exactly equals one of the two
            // localized level texts.
            int spaceBoundaryLevel = 0;
            if (settings.IfcSpaceBoundaries == Messages.IfcSpaceBoundariesLevel1())
                spaceBoundaryLevel = 1;
            else if (settings.IfcSpaceBoundaries == Messages.IfcSpaceBoundariesLevel2())
                spaceBoundaryLevel = 2;

            var ifcOptions = new IFCExportOptions
            {
                SpaceBoundaryLevel = spaceBoundaryLevel,
                WallAndColumnSplitting = settings.IfcSplitWallsColumnsDucts,
                ExportBaseQuantities = settings.IfcExportBaseQuantities
            };

            // Restrict the export to the targeted view
            if (viewId != null && viewId != ElementId.InvalidElementId)
            {
                // Without a valid view id no filter is set and the whole model is exported.
                ifcOptions.FilterViewId = viewId;
            }

            string safeName = SanitizeExportFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "Document";

            string ifcFileName = safeName + ".ifc";
            // Here the file name passed to Revit includes ".ifc", unlike DWG and DGN, so the lock
            // check and the export use the same name.
            if (IsFileLocked(Path.Combine(outputFolder, ifcFileName)))
                throw new IOException($"无法导出 IFC：目标文件 \"{ifcFileName}\" 正被其他进程或预览锁占用。请关闭所有已打开的相关 IFC 文件。");

            try
            {
                ifcOptions.AddOption(Messages.IfcOptionRevitPropertySets(), settings.IfcExportRevitPropertySets ? Messages.OptionTrue() : Messages.OptionFalse());
                ifcOptions.AddOption(Messages.IfcOptionCommonPropertySets(), settings.IfcExportIfcCommonPropertySets ? Messages.OptionTrue() : Messages.OptionFalse());
                ifcOptions.AddOption(Messages.IfcOptionVisibleElementsOnly(), settings.IfcExportVisibleElementsOnly ? Messages.OptionTrue() : Messages.OptionFalse());
                ifcOptions.AddOption(Messages.IfcOption2DPlanElements(), settings.IfcExport2DPlanElements ? Messages.OptionTrue() : Messages.OptionFalse());
                ifcOptions.AddOption(Messages.IfcOptionSteelElements(), settings.IfcIncludeSteelElements ? Messages.OptionTrue() : Messages.OptionFalse());
                ifcOptions.AddOption(Messages.IfcOptionPartsAsElements(), settings.IfcExportPartsAsElements ? Messages.OptionTrue() : Messages.OptionFalse());
                ifcOptions.AddOption(Messages.IfcOptionActiveViewGeometry(), settings.IfcUseActiveViewGeometry ? Messages.OptionTrue() : Messages.OptionFalse());
                ifcOptions.AddOption(Messages.IfcOptionFamilyAndTypeName(), settings.IfcUseFamilyAndTypeName ? Messages.OptionTrue() : Messages.OptionFalse());
                ifcOptions.AddOption(Messages.IfcOption2DRoomBoundaries(), settings.IfcUse2DRoomBoundaries ? Messages.OptionTrue() : Messages.OptionFalse());
                ifcOptions.AddOption(Messages.IfcOptionSiteElevation(), settings.IfcIncludeIfcSiteElevation ? Messages.OptionTrue() : Messages.OptionFalse());
                ifcOptions.AddOption(Messages.IfcOptionStoreGuid(), settings.IfcStoreGuidInParameter ? Messages.OptionTrue() : Messages.OptionFalse());
                ifcOptions.AddOption(Messages.IfcOptionBoundingBox(), settings.IfcExportBoundingBox ? Messages.OptionTrue() : Messages.OptionFalse());

                // The user property-set file is passed only when the option is on and a path is
                // given; a path alone, with the option off, is ignored.
                if (settings.IfcExportUserDefinedPsets && !string.IsNullOrWhiteSpace(settings.IfcUserDefinedPsetsPath))
                {
                    ifcOptions.AddOption(Messages.IfcOptionUserDefinedPsets(), Messages.OptionTrue());
                    ifcOptions.AddOption(Messages.IfcOptionUserDefinedPsetsFile(), settings.IfcUserDefinedPsetsPath);
                }

                // The same rule as above applies to the parameter mapping table: both the flag and
                // a non-blank path are needed.
                if (settings.IfcExportParameterMappingTable && !string.IsNullOrWhiteSpace(settings.IfcParameterMappingTablePath))
                {
                    ifcOptions.AddOption(Messages.IfcOptionParameterMapping(), Messages.OptionTrue());
                    ifcOptions.AddOption(Messages.IfcOptionParameterMappingFile(), settings.IfcParameterMappingTablePath);
                }
            }
            catch
            {
                // Unsupported options are skipped; the export continues
            }

            // Execute native Export
            if (!doc.Export(
                outputFolder, 
                ifcFileName, 
                ifcOptions))
                throw new IOException("IFC 导出失败: " + ifcFileName + " 无法导出。");
        }


        // ========== NWC Export ==========

        private static void ExecuteNwcExport(Document doc, ElementId? viewId,
            string outputFolder, string fileName, ExportFormatSettings settings)
        {
            // Navisworks export that is built entirely through reflection. The options type, its
            // properties and the Export overload are looked up by name at runtime, so the code
            // runs even where they do not exist.
            string safeName = SanitizeExportFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "Document";

            // The ".nwc" suffix is included in the name passed to Export.
            string nwcFileName = safeName + ".nwc";

            // Any reflection or export exception inside this block is wrapped in
            // InvalidOperationException with the localized prefix, keeping the original as the
            // inner exception.
            try
            {
                // The Navisworks export options are bound by reflection
                var optionsType = Type.GetType(Messages.NwcOptionsTypeName());
                // If the options type cannot be found, control falls out of the try block to the
                // NotSupportedException at the end.
                if (optionsType != null)
                {
                    // The options object is created with its default values; only the properties
                    // found below are then overwritten.
                    object nwcOptions = Activator.CreateInstance(optionsType);

                    // Scope and view are set only for a real view id. Otherwise the options'
                    // default scope applies.
                    if (viewId != null && viewId != ElementId.InvalidElementId)
                    {
                        var exportScopeProp = optionsType.GetProperty(Messages.NwcExportScopeProperty());
                        var exportScopeEnum = Type.GetType(Messages.NwcExportScopeTypeName());
                        if (exportScopeProp != null && exportScopeEnum != null)
                        {
                            // Enum.Parse throws if the enum has no member with this name, and that
                            // lands in the wrapping catch below.
                            object scopeVal = Enum.Parse(exportScopeEnum, Messages.ViewKey());
                            exportScopeProp.SetValue(nwcOptions, scopeVal, null);
                        }

                        var viewIdProp = optionsType.GetProperty(Messages.NwcViewIdProperty());
                        viewIdProp?.SetValue(nwcOptions, viewId, null);
                    }

                    // Properties
                    var convertElementPropertiesProp = optionsType.GetProperty("ConvertElementProperties");
                    // A missing property is skipped through ?. with no error, so settings that the
                    // options type lacks are dropped.
                    convertElementPropertiesProp?.SetValue(nwcOptions, settings.NwcConvertElementProperties, null);

                    var convertLinkedCADFormatsProp = optionsType.GetProperty("ConvertLinkedCADFormats");
                    convertLinkedCADFormatsProp?.SetValue(nwcOptions, settings.NwcConvertLinkedCADFormats, null);

                    var exportCoordProp = optionsType.GetProperty("ExportCoordinates");
                    var coordinatesEnum = Type.GetType(Messages.NwcCoordinatesTypeName());
                    if (exportCoordProp != null && coordinatesEnum != null)
                    {
                        // Maps the bool setting to the enum member named "Shared" or "Internal".
                        // If the enum lacks that member, Enum.Parse throws and the export fails.
                        object? coordVal = settings.NwcCoordinatesShared ? Enum.Parse(coordinatesEnum, "Shared") : Enum.Parse(coordinatesEnum, "Internal");
                        exportCoordProp.SetValue(nwcOptions, coordVal, null);
                    }

                    // Looks for Export(string, string, <options type>) exactly. If Revit has no
                    // such overload, the method ends in the NotSupportedException below.
                    var exportMethod = typeof(Document).GetMethod("Export", new System.Type[] { typeof(string), typeof(string), optionsType });
                    if (exportMethod != null)
                    {
                        // Invoke wraps errors raised by Revit in TargetInvocationException, so the
                        // message in the catch below is that wrapper's text.
                        exportMethod.Invoke(doc, new object[] { outputFolder, nwcFileName, nwcOptions });
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Runs for any exception inside the try, including a failed Enum.Parse, not just
                // export errors.
                throw new InvalidOperationException(Messages.NwcExportFailedPrefix() + ex.Message, ex);
            }
            
            // Reached only when the options type or the Export overload is missing. This throw is
            // outside the try, so it is not wrapped.
            throw new NotSupportedException("当前所在 Revit 版本对象不支持通过 API 对接视图导出 NWC。请确保存在合适且具有可导出上下文的 3D 模型主视图。");
        }

        // ========== IMG Export ==========

        private static string? ExecuteImgExport(Document doc, ElementId viewId,
            string outputFolder, string fileName, ExportFormatSettings settings)
        {
            // Exports one view or sheet as an image into a unique temporary folder, then moves the
            // file into outputFolder and returns its final path.
            var view = doc.GetElement(viewId) as View;
            if (view == null || view.IsTemplate || !view.CanBePrinted)
                throw new InvalidOperationException($"导出图片失败：ID {ElementIdConverter.ToInt(viewId)} 并非有效的视图或图纸。");

            // Sheets are always treated as non-shaded. For other views, shading, shading with
            // edges and rendering pick the "shaded" format setting.
            bool isShaded = false;
            // Reading DisplayStyle can throw for some view types. The empty catch then leaves the
            // view counted as non-shaded.
            if (!(view is ViewSheet))
            {
                try
                {
                    var displayStyle = view.DisplayStyle;
                    isShaded = (displayStyle == DisplayStyle.Shading || displayStyle == DisplayStyle.ShadingWithEdges || displayStyle == DisplayStyle.Rendering);
                }
                catch { }
            }

            // The extension worked out here is used only for the early lock check; the final name
            // uses the extension of the file Revit actually produced.
            string exportFormatStr = isShaded ? settings.ImgShadedViewsFormat : settings.ImgNonShadedViewsFormat;
            string ext = GetImageExtension(exportFormatStr);
            string safeName = SanitizeExportFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "Document";
            string targetPath = Path.Combine(outputFolder, safeName + ext);
            
            // Only this predicted name is checked before the export; the actual final path is
            // checked again after the export.
            if (File.Exists(targetPath) && IsFileLocked(targetPath))
                throw new IOException($"无法导出图片：目标文件 \"{Path.GetFileName(targetPath)}\" 正被其他进程或预览锁占用。请关闭所有已打开的相关图片文件。");

            // Native Revit API Image Export
            string tempFolder = Path.Combine(Path.GetTempPath(), "RevitPublish_" + Guid.NewGuid().ToString("N"));
            // A new GUID folder per call means the only file inside is this export, so the first
            // file found is the result.
            Directory.CreateDirectory(tempFolder);

            try
            {
                // Revit builds the real file name from this base, so the name found in the folder
                // may differ from it.
                string tempFilePath = Path.Combine(tempFolder, "revit_native_export");
                // Both file types are set from settings and Revit picks the one that fits the
                // view's display style, which matches the isShaded choice above.
                var imageOptions = new ImageExportOptions
                {
                    FilePath = tempFilePath,
                    FitDirection = (settings.ImgFitDirection == "垂直" || settings.ImgFitDirection == "Vertical") ? FitDirectionType.Vertical : FitDirectionType.Horizontal,
                    HLRandWFViewsFileType = GetImageFileType(settings.ImgNonShadedViewsFormat),
                    ShadowViewsFileType = GetImageFileType(settings.ImgShadedViewsFormat),
                    ExportRange = ExportRange.SetOfViews
                };

                if (settings.ImgFitTo)
                {
                    imageOptions.ZoomType = ZoomFitType.FitToPage;
                    // A size of 0 or below falls back to 2048, then the result is clamped to the
                    // range 32 to 15000. Examples: 0 gives 2048, 10 gives 32, 20000 gives 15000.
                    int pixelSize = settings.ImgPixelSize > 0 ? settings.ImgPixelSize : 2048;
                    // Math.Max applies the floor first and Math.Min the ceiling after it, so the
                    // result always stays inside both limits.
                    imageOptions.PixelSize = Math.Min(15000, Math.Max(32, pixelSize));
                }
                else
                {
                    imageOptions.ZoomType = ZoomFitType.Zoom;
                    // A value of 0 or below falls back to 100%, then the result is clamped to 1 to
                    // 10000. Example: 20000 becomes 10000.
                    int zoom = settings.ImgZoomPercent > 0 ? settings.ImgZoomPercent : 100;
                    imageOptions.Zoom = Math.Min(10000, Math.Max(1, zoom));
                }
                // The text must match exactly. Any other value, including empty, gives 300 dpi.
                if (settings.ImgRasterQuality == "低 (72 dpi) / Low" || settings.ImgRasterQuality == "DPI_72")
                    imageOptions.ImageResolution = ImageResolution.DPI_72;
                else if (settings.ImgRasterQuality == "中 (150 dpi) / Medium" || settings.ImgRasterQuality == "DPI_150")
                    imageOptions.ImageResolution = ImageResolution.DPI_150;
                else if (settings.ImgRasterQuality == "高 (600 dpi) / High" || settings.ImgRasterQuality == "DPI_600")
                    imageOptions.ImageResolution = ImageResolution.DPI_600;
                else
                    imageOptions.ImageResolution = ImageResolution.DPI_300;

                // Export just the selected view/sheet
                imageOptions.SetViewsAndSheets(new List<ElementId> { viewId });
                // Exports only the one view set above, because ExportRange is SetOfViews.
                doc.ExportImage(imageOptions);

                // Find generated file inside temp folder
                var generatedFiles = Directory.GetFiles(tempFolder);
                // A single retry after 100 ms covers a file that shows up in the folder shortly
                // after ExportImage returns.
                if (generatedFiles == null || generatedFiles.Length == 0)
                {
                    System.Threading.Thread.Sleep(100);
                    generatedFiles = Directory.GetFiles(tempFolder);
                }

                if (generatedFiles == null || generatedFiles.Length == 0)
                    throw new InvalidOperationException(Messages.ImageNotGeneratedPrefix() + view.Name + " 无法导出。");

                // Only the first file is used; because the folder is new, any other files would
                // also come from this same export.
                string sourcePath = generatedFiles[0];
                // The actual extension wins over the predicted one; the predicted one is used only
                // if Revit wrote a file with no extension.
                string actualExt = Path.GetExtension(sourcePath);
                if (string.IsNullOrEmpty(actualExt)) actualExt = ext;

                string finalPath = Path.Combine(outputFolder, safeName + actualExt);

                // An existing unlocked file is replaced. A locked one fails the item and leaves
                // the old file untouched.
                if (File.Exists(finalPath))
                {
                    if (IsFileLocked(finalPath))
                        throw new IOException($"无法导出图片：目标文件 \"{Path.GetFileName(finalPath)}\" 正被其他进程或预览锁占用。请关闭所有已打开的相关图片文件。");
                    File.Delete(finalPath);
                }

                // The file is moved rather than copied, so the temporary folder is empty by the
                // time it is deleted.
                File.Move(sourcePath, finalPath);

                if (!File.Exists(finalPath))
                    throw new IOException("Revit 原生图片导出失败：" + finalPath + " 无法导出。");

                // The returned path is what ExportSheets collects for the HTML index.
                return finalPath;
            }
            finally
            {
                // Cleanup runs even on failure, and cleanup errors are ignored so they never hide
                // the export's own exception.
                try { Directory.Delete(tempFolder, true); } catch { }
            }
        }

        // ========== Combined HTML Image Export ==========

        private static void ExecuteCombinedHtmlExport(Document doc, List<(SheetViewItem item, string filePath)> exportedImages,
            string outputFolder, string htmlFileName, ExportFormatSettings settings)
        {
            // Writes one HTML page that lists every exported image with its number, name, type,
            // size and orientation. The markup pieces come from Messages and are joined in a fixed
            // order.
            if (exportedImages == null || exportedImages.Count == 0) return;

            // A blank name falls back to the default index name. ".html" is added unless the name
            // already ends in ".html" or ".htm".
            if (string.IsNullOrWhiteSpace(htmlFileName))
                htmlFileName = "清单表.html";
            if (!htmlFileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase) && !htmlFileName.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                htmlFileName += ".html";

            // The page goes into the same folder as the images, which matches the "./name"
            // relative image links built below.
            string targetHtmlPath = System.IO.Path.Combine(outputFolder, htmlFileName);
            var sb = new System.Text.StringBuilder();

            // Prefers the project name, then the document title, then a fixed label. Every "?."
            // means a null document still produces a page.
            string projectName = doc?.ProjectInformation?.Name ?? doc?.Title ?? "Revit 项目";
            string projectNumber = doc?.ProjectInformation?.Number ?? "---";
            // Uses local time, written as text only into the page header.
            string exportDateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // The page is built top to bottom: head and styles, header with project details,
            // summary counts, one block per image, footer, then script. Reordering these calls
            // breaks the markup nesting.
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"zh-CN\">");
            sb.AppendLine("<head>");
            sb.AppendLine("    <meta charset=\"UTF-8\">");
            sb.AppendLine("    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            // Project name and number are HTML-encoded before being inserted; the date string is
            // not, since it only contains digits and separators.
            sb.AppendLine(Messages.HtmlTitleStart() + System.Net.WebUtility.HtmlEncode(projectName) + Messages.HtmlTitleEnd());
            sb.AppendLine(Messages.HtmlHead01());
            sb.AppendLine(Messages.HtmlHead02());
            sb.AppendLine(Messages.HtmlHead03());
            sb.AppendLine(Messages.HtmlHead04());
            sb.AppendLine(Messages.HtmlHead05());
            sb.AppendLine(Messages.HtmlHead06());
            sb.AppendLine(Messages.HtmlHead07());
            sb.AppendLine(Messages.HtmlHead08());
            sb.AppendLine(Messages.HtmlHead09());
            sb.AppendLine(Messages.HtmlHead10());
            sb.AppendLine(Messages.HtmlHead11());
            sb.AppendLine(Messages.HtmlHead12());
            sb.AppendLine(Messages.HtmlHead13());
            sb.AppendLine(Messages.HtmlHead14());
            sb.AppendLine(Messages.HtmlHead15());
            sb.AppendLine(Messages.HtmlHead16());
            sb.AppendLine(Messages.HtmlHead17());
            sb.AppendLine(Messages.HtmlHead18());
            sb.AppendLine(Messages.HtmlHead19());
            sb.AppendLine(Messages.HtmlHead20());
            sb.AppendLine(Messages.HtmlHead21());
            sb.AppendLine(Messages.HtmlHead22());
            sb.AppendLine(Messages.HtmlHead23());
            sb.AppendLine(Messages.HtmlHead24());
            sb.AppendLine(Messages.HtmlHead25());
            sb.AppendLine(Messages.HtmlHead26());
            sb.AppendLine(Messages.HtmlHead27());
            sb.AppendLine(Messages.HtmlHead28());
            sb.AppendLine(Messages.HtmlHead29());
            sb.AppendLine(Messages.HtmlHead30());
            sb.AppendLine(Messages.HtmlHead31());
            sb.AppendLine(Messages.HtmlHead32());
            sb.AppendLine(Messages.HtmlHead33());
            sb.AppendLine(Messages.HtmlHead34());
            sb.AppendLine(Messages.HtmlHead35());
            sb.AppendLine(Messages.HtmlHead36());
            sb.AppendLine(Messages.HtmlHead37());
            sb.AppendLine(Messages.HtmlHead38());
            sb.AppendLine(Messages.HtmlHeadingStart() + System.Net.WebUtility.HtmlEncode(projectName) + Messages.HtmlHeadingEnd());
            sb.AppendLine(Messages.HtmlMetaNumberStart() + System.Net.WebUtility.HtmlEncode(projectNumber) + Messages.HtmlMetaDateStart() + exportDateStr + Messages.HtmlMetaEnd());
            sb.AppendLine(Messages.HtmlDivEnd());
            sb.AppendLine(Messages.HtmlStatsStart());
            // Three counts follow: all images, then sheets, then views. Example: 3 sheets and 2
            // views give 5, 3 and 2.
            sb.AppendLine(Messages.HtmlCountStart() + exportedImages.Count + Messages.HtmlTotalCountEnd());
            sb.AppendLine(Messages.HtmlCountStart() + exportedImages.Count(x => x.item.IsSheet) + Messages.HtmlSheetCountEnd());
            sb.AppendLine(Messages.HtmlCountStart() + exportedImages.Count(x => !x.item.IsSheet) + Messages.HtmlViewCountEnd());
            sb.AppendLine(Messages.HtmlDivEnd());
            sb.AppendLine(Messages.HtmlBody01());
            sb.AppendLine(Messages.HtmlBody02());
            sb.AppendLine(Messages.HtmlBody03());
            sb.AppendLine(Messages.HtmlBody04());
            sb.AppendLine(Messages.HtmlBody05());
            sb.AppendLine(Messages.HtmlBody06());
            sb.AppendLine(Messages.HtmlBody07());
            sb.AppendLine(Messages.HtmlBody08());

            // Images are listed in export order, which is the order of the items list.
            foreach (var x in exportedImages)
            {
                var item = x.item;
                // Only the file name is kept, so the links stay valid when the folder is moved as
                // a whole.
                string fileName = "./" + System.IO.Path.GetFileName(x.filePath);
                string typeName = item.IsSheet ? "图片图纸 (Sheet)" : "导出视图 (View)";
                string typeColor = item.IsSheet ? "#0066cc" : "#00875a";
                string typeKey = item.IsSheet ? Messages.SheetKey() : Messages.ViewKey();
                // Number, name and size are encoded before going into the markup; missing values
                // show "---" or "N/A".
                string num = System.Net.WebUtility.HtmlEncode(item.Number ?? "---");
                string title = System.Net.WebUtility.HtmlEncode(item.Name ?? "---");
                // A custom paper size takes priority over the detected one.
                string sizeStr = System.Net.WebUtility.HtmlEncode(item.CustomPaperSize ?? item.DetectedPaperSize ?? "N/A");

                // The number-and-title label is lowercased after encoding; the caption and alt
                // text keep the original case.
                sb.AppendLine(Messages.HtmlItemStart() + typeName + Messages.HtmlItemLabelStart() + num.ToLower() + "-" + title.ToLower() + Messages.HtmlItemFileStart() + fileName + Messages.HtmlItemCaptionStart() + num + Messages.HtmlNumberTitleSeparator() + title + Messages.HtmlItemCaptionEnd());
                sb.AppendLine(Messages.HtmlItemImageWrapStart());
                sb.AppendLine(Messages.HtmlImageStart() + fileName + Messages.HtmlImageAltStart() + num + Messages.HtmlNumberTitleSeparator() + title + Messages.HtmlImageEnd());
                sb.AppendLine(Messages.HtmlItemDivEnd());
                sb.AppendLine(Messages.HtmlParamListStart());
                sb.AppendLine(Messages.HtmlTypeRowStart() + typeColor + Messages.HtmlTypeRowMiddle() + typeKey + Messages.HtmlTypeRowEnd());
                sb.AppendLine(Messages.HtmlNumberRowStart() + num + Messages.HtmlTextRowEnd());
                sb.AppendLine(Messages.HtmlTitleRowStart() + title + Messages.HtmlTextRowEnd());
                sb.AppendLine(Messages.HtmlParamListMiddle());
                sb.AppendLine(Messages.HtmlSizeRowStart() + sizeStr + Messages.HtmlValueRowEnd());
                // The orientation is inserted without HTML encoding and falls back to the fixed
                // landscape text when not set.
                sb.AppendLine(Messages.HtmlOrientationRowStart() + (item.CustomOrientation ?? "C / Landscape") + Messages.HtmlValueRowEnd());
                sb.AppendLine(Messages.HtmlParamListEnd());
                sb.AppendLine(Messages.HtmlItemDivEnd());
                sb.AppendLine(Messages.HtmlDivEnd());
            }

            sb.AppendLine(Messages.HtmlBody07());
            sb.AppendLine(Messages.HtmlFooter01());
            sb.AppendLine(Messages.HtmlFooter02());
            sb.AppendLine(Messages.HtmlFooter03());
            sb.AppendLine(Messages.HtmlFooter04());
            sb.AppendLine(Messages.HtmlBody07());
            sb.AppendLine(Messages.HtmlScript01());
            sb.AppendLine(Messages.HtmlScript02());
            sb.AppendLine(Messages.HtmlScript03());
            sb.AppendLine(Messages.HtmlScript04());
            sb.AppendLine(Messages.HtmlScript05());
            sb.AppendLine(Messages.HtmlScriptBreak());
            sb.AppendLine(Messages.HtmlScript06());
            sb.AppendLine(Messages.HtmlScript07());
            sb.AppendLine(Messages.HtmlScriptBreak());
            sb.AppendLine(Messages.HtmlScript08());
            sb.AppendLine(Messages.HtmlScript09());
            sb.AppendLine(Messages.HtmlScript10());
            sb.AppendLine(Messages.HtmlScript11());
            sb.AppendLine(Messages.HtmlScript12());
            sb.AppendLine(Messages.HtmlScript13());
            sb.AppendLine(Messages.HtmlScript14());
            sb.AppendLine(Messages.HtmlScript15());
            sb.AppendLine(Messages.HtmlScript16());
            sb.AppendLine(Messages.HtmlScriptBreak());
            sb.AppendLine(Messages.HtmlScript17());
            sb.AppendLine(Messages.HtmlScript18());
            sb.AppendLine(Messages.HtmlScript19());
            sb.AppendLine(Messages.HtmlScript20());
            sb.AppendLine(Messages.HtmlScript21());
            sb.AppendLine(Messages.HtmlScript22());
            sb.AppendLine(Messages.HtmlScript23());
            sb.AppendLine(Messages.HtmlScript24());
            sb.AppendLine(Messages.HtmlScript25());
            sb.AppendLine(Messages.HtmlScriptBreak());
            sb.AppendLine(Messages.HtmlEnd01());
            sb.AppendLine(Messages.HtmlEnd02());
            sb.AppendLine(Messages.HtmlEnd03());

            // Written as UTF-8, which matches the charset declared in the head. An existing file
            // with the same name is overwritten.
            File.WriteAllText(targetHtmlPath, sb.ToString(), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Maps a format name to a Revit image type, ignoring case. JPG/JPEG give the lossless JPEG
        /// type, and null or unknown names give PNG.
        /// </summary>
        private static ImageFileType GetImageFileType(string? fmt)
        {
            // A null format gives a null u, which matches nothing and ends in the PNG default.
            string u = fmt?.ToUpperInvariant();
            if (u == "JPG" || u == "JPEG") return ImageFileType.JPEGLossless;
            if (u == "TIF" || u == "TIFF") return ImageFileType.TIFF;
            if (u == "BMP") return ImageFileType.BMP;
            if (u == Messages.TgaFormat() || u == Messages.TargaFormat()) return ImageFileType.TARGA;
            if (u == "PNG") return ImageFileType.PNG;
            return ImageFileType.PNG;
        }

        /// <summary>
        /// Gives the extension for the same names as GetImageFileType and with the same PNG
        /// default. The two maps should change together so the predicted extension matches the file
        /// type requested.
        /// </summary>
        private static string GetImageExtension(string? fmt)
        {
            string u = fmt?.ToUpperInvariant();
            if (u == "JPG" || u == "JPEG") return ".jpg";
            if (u == "TIF" || u == "TIFF") return ".tif";
            if (u == "BMP") return ".bmp";
            if (u == Messages.TgaFormat() || u == Messages.TargaFormat()) return Messages.TargaExtension();
            if (u == "PNG") return ".png";
            return ".png";
        }

        /// <summary>
        /// Strips at most one known export extension from the end, ignoring case; names without one
        /// come back unchanged. Blank input gives "Document".
        /// </summary>
        private static string SanitizeExportFileName(string? fileName)
        {
            // Callers still check for a blank result, because stripping can leave nothing.
            // Example: ".pdf" gives "".
            if (string.IsNullOrWhiteSpace(fileName)) return "Document";
            var exts = new[] { ".png", ".jpg", ".jpeg", ".tif", Messages.TiffExtension(), ".bmp", Messages.TargaExtension(), ".pdf", ".dwg", ".dwf", ".dgn", ".ifc", ".nwc", ".xml" };
            // The first matching extension in list order is removed and the loop stops. Example:
            // "plan.pdf.dwg" gives "plan.pdf", and "a.jpeg" gives "a".
            foreach (var ext in exts)
            {
                if (fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    return fileName.Substring(0, fileName.Length - ext.Length);
            }
            return fileName;
        }

        // ========== XML Export ==========

        private static void ExecuteXmlExport(Document doc, SheetViewItem item, ElementId id, string folder, string file, ExportFormatSettings s)
        {
            // Writes one XML file for one item: a Document root with the item's type, number and
            // name, plus one child per configured parameter mapping.
            var element = doc.GetElement(id);
            // Null item fields become empty attributes rather than missing ones, so every file has
            // the same three attributes.
            var xElement = new XElement("Document",
                new XAttribute("type", item.TypeName ?? ""),
                new XAttribute("number", item.Number ?? ""),
                new XAttribute("name", item.Name ?? ""));

            if (s.XmlParameterMappings != null)
            {
                foreach (var mapping in s.XmlParameterMappings)
                {
                    // A blank element name becomes "Parameter". Otherwise the name goes through
                    // SheetNaming.SanitizeFileName and spaces become underscores, since XML
                    // element names cannot hold spaces.
                    string xName = string.IsNullOrWhiteSpace(mapping.XmlElement) ? "Parameter" : SheetNaming.SanitizeFileName(mapping.XmlElement).Replace(" ", "_");
                    // The value comes from the element's parameter, then the project information,
                    // then the mapping's sample value, then empty.
                    string pValue = GetParameterValue(doc, element, mapping.Parameter) ?? mapping.SampleValue ?? "";
                    xElement.Add(new XElement(xName,
                        new XAttribute("name", mapping.Parameter ?? ""),
                        pValue));
                }
            }

            string safeName = SanitizeExportFileName(file);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "Document";
            // The declaration says UTF-8 and standalone="yes". Save overwrites any existing file
            // with the same name.
            var doc2 = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), xElement);
            doc2.Save(Path.Combine(folder, safeName + ".xml"));
        }

        /// <summary>
        /// Builds one XML file with a child Document element for each item, in list order, under a
        /// root that carries the project title and export time.
        /// </summary>
        private static void ExecuteCombinedXmlExport(Document doc, List<SheetViewItem> items, string folder, string file, ExportFormatSettings s)
        {
            // The export time is local time with seconds.
            var root = new XElement("Document",
                new XAttribute("name", doc.Title ?? "name"),
                new XAttribute("exportTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));

            foreach (var item in items)
            {
                // A missing element gives null, so GetParameterValue returns null and the mapping
                // falls back to its sample value.
                var element = doc.GetElement(ElementIdConverter.Create(item.Id));
                // Unlike the per-item file, paper size and orientation are included here, but only
                // the custom values; unset ones are empty.
                var xElement = new XElement("Document",
                    new XAttribute("type", item.TypeName ?? ""),
                    new XAttribute("number", item.Number ?? ""),
                    new XAttribute("name", item.Name ?? ""),
                    new XAttribute("paperSize", item.CustomPaperSize ?? ""),
                    new XAttribute("orientation", item.CustomOrientation ?? ""));
                if (s.XmlParameterMappings != null)
                {
                    foreach (var mapping in s.XmlParameterMappings)
                    {
                        string xName = string.IsNullOrWhiteSpace(mapping.XmlElement) ? "Parameter" : SheetNaming.SanitizeFileName(mapping.XmlElement).Replace(" ", "_");
                        string pValue = GetParameterValue(doc, element, mapping.Parameter) ?? mapping.SampleValue ?? "";
                        xElement.Add(new XElement(xName,
                            new XAttribute("name", mapping.Parameter ?? ""),
                            pValue));
                    }
                }
                root.Add(xElement);
            }

            string safeName = SanitizeExportFileName(file);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "Document";
            var doc2 = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root);
            doc2.Save(Path.Combine(folder, safeName + ".xml"));
        }

        /// <summary>
        /// Looks up a parameter by name on the element first, then on the project information.
        /// Returns null when neither has a value, so callers can use their own fallback.
        /// </summary>
        private static string? GetParameterValue(Document doc, Element el, string paramName)
        {
            // A null element skips the project-information fallback too, since it returns here
            // before that lookup.
            if (el == null || string.IsNullOrWhiteSpace(paramName)) return null;
            var p = el.LookupParameter(paramName);
            // Tries the formatted value first, then the raw string, then the integer.
            if (p != null && p.HasValue)
                return p.AsValueString() ?? p.AsString() ?? p.AsInteger().ToString();
            // Project-level parameters are used for names that the element does not have or that
            // are empty on it.
            if (doc != null && doc.ProjectInformation != null)
            {
                var pp = doc.ProjectInformation.LookupParameter(paramName);
                if (pp != null && pp.HasValue)
                    return pp.AsValueString() ?? pp.AsString() ?? pp.AsInteger().ToString();
            }
            return null;
        }

        /// <summary>
        /// Checks whether a target file path is locked by another program.
        /// </summary>
        private static bool IsFileLocked(string filePath)
        {
            // A missing file is never "locked", so callers can check a target before it exists.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return false;

            try
            {
                // An exclusive read-write open fails with an IOException while another process
                // holds the file open.
                using (var stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                // Only an IOException counts as locked. Other errors, such as access being denied,
                // fall through to false, and the later write then fails on its own.
                return true; // Locked
            }
            catch
            {
                // Any non-IO error is treated as not locked.
                return false;
            }
        }

        /// <summary>
        /// Verifies the active Revit version meets the minimum requirement for PDF export (Revit 2022 or later).
        /// </summary>
        private static void EnsureSupportedRevitVersionForPdf(Document doc)
        {
            // A null document or application skips the check.
            if (doc != null && doc.Application != null)
            {
                // A version number that cannot be parsed as an integer lets the export go ahead.
                // Example: "2021" throws, while "2022" and above pass.
                if (int.TryParse(doc.Application.VersionNumber, out int version) && version < 2022)
                {
                    throw new NotSupportedException($"Revit 版本 {version} 过低。PDF 批量导出由于原生 API 限制，要求 Revit 2022 或更高版本，请升级 Revit 或改用其他支持的导出格式。");
                }
            }
        }
    }
}
