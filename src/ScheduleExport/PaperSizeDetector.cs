/*
 * Works out a sheet's paper size and orientation from the first title block placed on it. Its
 * bounding box is converted from feet to millimetres and matched against a table of standard sizes
 * stored portrait, while the orientation comes from the box's own width and height. A missing
 * sheet or box falls back to A1 landscape, and a box matching no size is named by its dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ScheduleExport
{
    /// <summary>
    /// PD-034: Detect paper size từ Title Block BBox trong Sheet View.
    /// </summary>
    public static class PaperSizeDetector
    {
        /// <summary>
        /// Revit works in feet internally, and one foot is 304.8 mm.
        /// </summary>
        private const double _LEGACY_MM_PER_FOOT = 304.8;

        // Standard paper sizes in mm (Portrait orientation: width <= height)
        private static readonly List<(string Name, double W, double H)> STANDARD_SIZES = new List<(string, double, double)>
        {
            ("A0", 841, 1189),
            ("A1", 594, 841),
            ("A2", 420, 594),
            ("A3", 297, 420),
            ("A4", 210, 297),
            ("Letter", 216, 279),
            ("Tabloid", 279, 432),
            ("Ledger", 432, 559),
            ("ANSI D", 559, 864),
            ("ANSI E", 864, 1118),
            ("Arch C", 457, 610),
            ("Arch D", 610, 914),
            ("Arch E", 914, 1219),
            ("Arch E1", 762, 1067)
        };

        // P17: Constant thay cho magic number 25.0
        private const double WIDTH_TOLERANCE_MM = 25.0;

        public static PaperFormat DetectSheetPaper(Document doc, Autodesk.Revit.DB.ViewSheet sheet)
        {
            // A null sheet, a sheet with no title block and a box that cannot be computed all give
            // the same A1 landscape default of 841 by 594 mm.
            if (sheet == null)
                return new PaperFormat { PaperSize = "A1", Orientation = "Landscape", WidthMm = 841, HeightMm = 594 };

            // Thu thập Title Blocks thuộc Sheet hiện tại
            var titleBlocks = new FilteredElementCollector(doc, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .ToElements();

            // Only the first title block found counts; any further ones on the sheet are ignored.
            if (titleBlocks.Count > 0)
            {
                // Lấy BBox của title block đầu tiên trong sheet
                var bbox = titleBlocks[0].get_BoundingBox(sheet);
                if (bbox != null)
                {
                    double widthUnit = Math.Abs(bbox.Max.X - bbox.Min.X);
                    double heightUnit = Math.Abs(bbox.Max.Y - bbox.Min.Y);

                    double factor = _LEGACY_MM_PER_FOOT;

                    // For example, a box of 2.7559 by 1.9488 feet gives 840.0 by 594.0 mm, which
                    // the matcher below names A1.
                    double widthMm = Math.Round(widthUnit * factor, 1);
                    double heightMm = Math.Round(heightUnit * factor, 1);
                    return DetectPaperSizeFromMm(widthMm, heightMm);
                }
            }

            return new PaperFormat { PaperSize = "A1", Orientation = "Landscape", WidthMm = 841, HeightMm = 594 };
        }

        public static PaperFormat DetectPaperSizeFromMm(double width, double height)
        {
            // A square box counts as Landscape; matching then uses the shorter side as W, so 840
            // by 594 is compared as 594 by 840.
            string orientation = width >= height ? "Landscape" : "Portrait";

            double w = Math.Min(width, height);
            double h = Math.Max(width, height);

            string detectedName = "A1";
            double minError = double.MaxValue;

            foreach (var size in STANDARD_SIZES)
            {
                double errW = Math.Abs(w - size.W);
                double errH = Math.Abs(h - size.H);
                double totalErr = errW + errH;

                // Sử dụng dung sai 25mm để khớp kích thước sheet
                if (errW <= WIDTH_TOLERANCE_MM && errH <= WIDTH_TOLERANCE_MM)
                {
                    if (totalErr < minError)
                    {
                        minError = totalErr;
                        detectedName = size.Name;
                    }
                }
            }

            // Every qualifying size keeps its summed error at 50 or less, so this is true only
            // when nothing matched; a box of 1000 by 700 mm is then named 1000x700mm.
            if (minError > 50)
            {
                detectedName = $"{Math.Round(width)}x{Math.Round(height)}mm";
            }

            // The returned width and height are the inputs as given, not the sorted pair.
            return new PaperFormat
            {
                PaperSize = detectedName,
                Orientation = orientation,
                WidthMm = width,
                HeightMm = height
            };
        }
    }
}
