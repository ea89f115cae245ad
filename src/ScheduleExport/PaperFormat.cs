/*
 * The paper size and orientation PaperSizeDetector works out for a sheet: a standard size name
 * (or "WxHmm" when none matches), "Landscape" or "Portrait", and the measured width and height.
 */
namespace ScheduleExport
{
    public class PaperFormat
    {
        public string PaperSize { get; set; }

        public string Orientation { get; set; }

        public double WidthMm { get; set; }

        public double HeightMm { get; set; }
    }
}
