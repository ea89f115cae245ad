// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Export: each Document.Export overload writes the file it is asked for into the
// folder given. Nothing is rendered: the file holds a plain text list of the views and the options
// it was called with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>PDF: one file named FileName when combined or for a single view, else one per view.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            var views = ViewsOf(viewIds);
            string name = string.IsNullOrEmpty(options.FileName) ? Title : options.FileName;
            if (options.Combine || views.Count == 1)
                WriteExport(folder, name + ".pdf", views, options);
            else
                foreach (var v in views) WriteExport(folder, name + "-" + v.Name + ".pdf", new List<View> { v }, options);
            return true;
        }

        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            WriteExport(folder, name + ".dwg", ViewsOf(views), options);
            return true;
        }

        public bool Export(string folder, string name, ICollection<ElementId> views, DGNExportOptions options)
        {
            WriteExport(folder, name + ".dgn", ViewsOf(views), options);
            return true;
        }

        public bool Export(string folder, string name, ViewSet views, DWFExportOptions options)
        {
            WriteExport(folder, name + ".dwf", views.Cast<View>().ToList(), options);
            return true;
        }

        public bool Export(string folder, string name, ViewSet views, DWFXExportOptions options)
        {
            WriteExport(folder, name + ".dwfx", views.Cast<View>().ToList(), options);
            return true;
        }

        /// <summary>IFC: the name is used as given (with its extension); the model, or the filter view.</summary>
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            var view = GetElement(options.FilterViewId) as View;
            WriteExport(folder, name, view == null ? new List<View>() : new List<View> { view }, options);
            return true;
        }

        private List<View> ViewsOf(IEnumerable<ElementId> ids) =>
            (ids ?? Enumerable.Empty<ElementId>()).Select(id => GetElement(id) as View).Where(v => v != null).ToList();

        private static void WriteExport(string folder, string fileName, List<View> views, object options)
        {
            var text = new StringBuilder();
            text.AppendLine("Stand-in export: " + options.GetType().Name);
            foreach (var v in views) text.AppendLine("View: " + v.Name);
            foreach (var p in options.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(p => p.Name))
                text.AppendLine(p.Name + "=" + p.GetValue(options));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, fileName), text.ToString());
        }
    }

    public partial class PDFExportOptions
    {
        public string FileName { get; set; } = string.Empty;
        public bool Combine { get; set; }
        public bool HideCropBoundaries { get; set; } = true;
        public bool HideReferencePlane { get; set; } = true;
        public bool HideScopeBoxes { get; set; } = true;
        public bool HideUnreferencedViewTags { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool AlwaysUseRaster { get; set; }
        public bool StopOnError { get; set; }
        public bool ViewLinksInBlue { get; set; }
        public ExportPaperFormat PaperFormat { get; set; } = ExportPaperFormat.Default;
        public PageOrientationType PaperOrientation { get; set; } = PageOrientationType.Auto;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public PaperPlacementType PaperPlacement { get; set; } = PaperPlacementType.Center;
        public ZoomType ZoomType { get; set; } = ZoomType.Zoom;
        public int ZoomPercentage { get; set; } = 100;
        public double OriginOffsetX { get; set; }
        public double OriginOffsetY { get; set; }
    }

    public partial class DWGExportOptions
    {
        public bool MergedViews { get; set; }
        public bool ExportingAreas { get; set; }
        public ExportColorMode Colors { get; set; } = ExportColorMode.IndexColors;
        public ACADVersion FileVersion { get; set; } = ACADVersion.Default;
    }

    public partial class DGNExportOptions
    {
    }

    public partial class DWFExportOptions
    {
        public bool MergedViews { get; set; }
        public bool ExportObjectData { get; set; } = true;
        public bool CropBoxVisible { get; set; }
        public DWFImageFormat ImageFormat { get; set; } = DWFImageFormat.Lossless;
    }

    public partial class DWFXExportOptions
    {
        public bool MergedViews { get; set; }
        public bool ExportObjectData { get; set; } = true;
        public bool CropBoxVisible { get; set; }
        public DWFImageFormat ImageFormat { get; set; } = DWFImageFormat.Lossless;
    }

    public partial class IFCExportOptions
    {
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>();
        public int SpaceBoundaryLevel { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public bool ExportBaseQuantities { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Named options for the IFC exporter, kept as given (a repeated name replaces the value).</summary>
        public void AddOption(string name, string value) => _options[name] = value;
    }
}
