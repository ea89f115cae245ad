// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Shared pieces several areas call: curtain grids, paint, image export, view sets, phases,
// geometry lookup by reference.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // ---------------- curtain walls ----------------

    /// <summary>Grid of a curtain wall: its grid lines, panels and mullions are elements of the document.</summary>
    public partial class CurtainGrid
    {
        private readonly Wall _host;
        public CurtainGrid(Wall host) { _host = host; }
        private Document Doc => _host?.Document;
        internal ElementId HostId => _host?.Id ?? ElementId.InvalidElementId;

        public ICollection<ElementId> GetUGridLineIds() => Lines(true);
        public ICollection<ElementId> GetVGridLineIds() => Lines(false);
        private ICollection<ElementId> Lines(bool u) =>
            Doc?.Elements.OfType<CurtainGridLine>().Where(l => l.GridHostId == HostId && l.IsUGridLine == u).Select(l => l.Id).ToList() ?? new List<ElementId>();
        public ICollection<ElementId> GetPanelIds() =>
            Doc?.Elements.OfType<Panel>().Where(p => p.Host?.Id == HostId).Select(p => p.Id).ToList() ?? new List<ElementId>();
        public ICollection<ElementId> GetMullionIds() =>
            Doc?.Elements.OfType<Mullion>().Where(m => m.Host?.Id == HostId).Select(m => m.Id).ToList() ?? new List<ElementId>();

        /// <summary>Adds a U (horizontal, at the point's height) or V (vertical, through the point) line across the host wall.</summary>
        public CurtainGridLine AddGridLine(bool isUGridLine, XYZ position, bool oneSegmentOnly)
        {
            if (Doc == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The grid has no host wall.");
            var c = (_host.Location as LocationCurve)?.Curve;
            Curve full = null;
            if (c != null)
            {
                // Without that parameter the vertical line gets a fixed height of 10, whatever the
                // wall's real height.
                double h = _host.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 10.0;
                double z0 = (_host.Document.GetElement(_host.LevelId) as Level)?.Elevation ?? 0;
                if (isUGridLine)
                {
                    XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
                    full = Line.Segment(new XYZ(a.X, a.Y, position.Z), new XYZ(b.X, b.Y, position.Z));
                }
                else
                {
                    XYZ foot = c.Project(new XYZ(position.X, position.Y, c.GetEndPoint(0).Z)).XYZPoint;
                    full = Line.Segment(new XYZ(foot.X, foot.Y, z0), new XYZ(foot.X, foot.Y, z0 + h));
                }
            }
            // oneSegmentOnly is never read. The stub always makes one line across the whole wall,
            // where Revit can add only the segment through the point, and no panels or mullions
            // are split.
            var line = new CurtainGridLine { IsUGridLine = isUGridLine, FullCurve = full, GridHostId = HostId, LevelId = _host.LevelId };
            return Doc.AddElement(line);
        }
    }

    public partial class CurtainGridLine : Element
    {
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_CurtainGrids;
        public bool IsUGridLine { get; set; }
        public Curve FullCurve { get; set; }
        internal ElementId GridHostId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Places one mullion along the curve on this line's host.</summary>
        public ElementSet AddMullions(Curve curve, MullionType mullionType, bool oneSegmentOnly)
        {
            // oneSegmentOnly is ignored, and exactly one mullion is made along the given curve,
            // however the grid is divided.
            var set = new ElementSet();
            var host = Document.GetElement(GridHostId);
            var m = new Mullion { Host = host, LocationCurve = new LocationCurve(curve), Location = new LocationCurve(curve), LevelId = LevelId };
            if (mullionType != null) m.ChangeTypeId(mullionType.Id);
            set.Insert(Document.AddElement(m));
            return set;
        }

        internal protected override bool DependsOn(ElementId id) => base.DependsOn(id) || GridHostId == id;
    }

    public partial class MullionType : FamilySymbol
    {
        public MullionType() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_CurtainWallMullions;
    }

    public partial class Mullion : FamilyInstance
    {
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_CurtainWallMullions;
        public LocationCurve LocationCurve { get; set; }
    }

    public partial class Panel : FamilyInstance
    {
        public Panel() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_CurtainWallPanels;
    }

    // ---------------- paint ----------------

    public partial class Document
    {
        private readonly Dictionary<(long, int), ElementId> _paint = new Dictionary<(long, int), ElementId>();

        private static int FaceKey(Face face) => face?.Reference?.StableIndex ?? (face == null ? 0 : face.GetHashCode());

        /// <summary>Paints a face of an element (kept per element and face reference).</summary>
        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            if (GetElement(elementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            if (!(GetElement(materialId) is Material)) throw new Autodesk.Revit.Exceptions.ArgumentException("materialId is not a material.");
            // Only the pairing is stored. A null face is accepted here and keyed as 0, where Revit
            // rejects a null argument.
            _paint[(elementId.Value, FaceKey(face))] = materialId;
        }

        /// <summary>
        /// referenceType is dropped, so this overload paints exactly as the three-argument one
        /// does.
        /// </summary>
        public void Paint(ElementId elementId, Face face, FamilyInstanceReferenceType referenceType, ElementId materialId) => Paint(elementId, face, materialId);
        public bool IsPainted(ElementId elementId, Face face) => _paint.ContainsKey((elementId.Value, FaceKey(face)));
        public ElementId GetPaintedMaterial(ElementId elementId, Face face) =>
            _paint.TryGetValue((elementId.Value, FaceKey(face)), out var m) ? m : ElementId.InvalidElementId;

        // ---------------- phases ----------------

        public PhaseArray Phases
        {
            get { var a = new PhaseArray(); foreach (var p in Elements.OfType<Phase>()) a.Append(p); return a; }
        }

        // ---------------- image export ----------------
        private readonly Dictionary<long, string> _exportedImages = new Dictionary<long, string>();

        /// <summary>Writes a blank placeholder image per exported view (Revit renders the view; the stand-in cannot)
        /// and remembers its path for ImageExportOptions.GetFileName.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(options));
            if (string.IsNullOrEmpty(options.FilePath)) throw new Autodesk.Revit.Exceptions.ArgumentException("FilePath is empty.");
            var views = options.ExportRange == ExportRange.SetOfViews
                ? options.GetViewsAndSheets().Select(GetElement).OfType<View>().ToList()
                : new List<View> { ActiveView };
            string ext = options.HLRandWFViewsFileType == ImageFileType.PNG ? ".png"
                : options.HLRandWFViewsFileType == ImageFileType.BMP ? ".bmp"
                : options.HLRandWFViewsFileType == ImageFileType.TIFF ? ".tif"
                : options.HLRandWFViewsFileType == ImageFileType.TARGA ? ".tga" : ".jpg";
            string basePath = Path.HasExtension(options.FilePath) ? Path.ChangeExtension(options.FilePath, null) : options.FilePath;
            foreach (var v in views.Where(v => v != null))
            {
                string file = options.ExportRange == ExportRange.SetOfViews
                    ? basePath + " - " + ImageExportOptions.ViewKindName(v) + " - " + v.Name + ext
                    : basePath + ext;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                // The bytes are always this PNG, whatever extension was chosen. ImageResolution,
                // PixelSize, Zoom, ZoomType, FitDirection and ShadowViewsFileType are never read.
                File.WriteAllBytes(file, ImageExportOptions.BlankPng);
                _exportedImages[v.Id.Value] = file;
            }
        }

        internal string ExportedImageFor(ElementId viewId) => _exportedImages.TryGetValue(viewId.Value, out var f) ? f : null;
    }

    public partial class PhaseArray : IEnumerable<Phase>
    {
        private readonly List<Phase> _items = new List<Phase>();
        public void Append(Phase p) => _items.Add(p);
        public IEnumerator<Phase> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class ImageExportOptions
    {
        private List<ElementId> _views = new List<ElementId>();
        public ImageExportOptions() { }
        public string FilePath { get; set; }
        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_150;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
        public int PixelSize { get; set; } = 512;
        public int Zoom { get; set; } = 50;
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
        public ElementId ViewName { get; set; }
        public void SetViewsAndSheets(IList<ElementId> views) => _views = views.ToList();
        public IList<ElementId> GetViewsAndSheets() => _views.ToList();

        /// <summary>The file written for the view by the last ExportImage, else "kind - name".</summary>
        public static string GetFileName(Document document, ElementId viewId)
        {
            var exported = document.ExportedImageFor(viewId);
            if (exported != null) return exported;
            var v = document.GetElement(viewId) as View;
            return v == null ? string.Empty : ViewKindName(v) + " - " + v.Name;
        }

        internal static string ViewKindName(View v)
        {
            switch (v.ViewType)
            {
                case ViewType.FloorPlan: return "Floor Plan";
                case ViewType.CeilingPlan: return "Reflected Ceiling Plan";
                case ViewType.ThreeD: return "3D View";
                case ViewType.DrawingSheet: return "Sheet";
                case ViewType.Elevation: return "Elevation";
                case ViewType.Section: return "Section";
                case ViewType.EngineeringPlan: return "Structural Plan";
                default: return v.ViewType.ToString();
            }
        }

        /// <summary>A 1x1 PNG.</summary>
        internal static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");
    }

    public partial class ViewSet : IEnumerable<View>
    {
        private readonly List<View> _items = new List<View>();
        public ViewSet() { }
        public int Size => _items.Count;
        public bool Insert(View v) { if (_items.Contains(v)) return false; _items.Add(v); return true; }
        public IEnumerator<View> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Element
    {
        /// <summary>The face/edge (or the element's geometry) a reference points at, found in the stored geometry.</summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(reference));
            var geo = get_Geometry(new Options { ComputeReferences = true });
            if (geo == null) return null;
            if (reference.StableIndex == 0) return geo;
            return Find(geo, reference.StableIndex);
        }

        private static GeometryObject Find(IEnumerable<GeometryObject> objects, int index)
        {
            foreach (var o in objects)
            {
                switch (o)
                {
                    case Solid s:
                        foreach (var f in s.Faces) if (f.Reference?.StableIndex == index) return f;
                        foreach (var e in s.Edges) if (e.Reference?.StableIndex == index) return e;
                        break;
                    case Face f2 when f2.Reference?.StableIndex == index: return f2;
                    case Edge e2 when e2.Reference?.StableIndex == index: return e2;
                    case GeometryInstance gi:
                        var hit = Find(gi.SymbolGeometry, index);
                        if (hit != null) return hit;
                        break;
                    case GeometryElement ge:
                        var hit2 = Find(ge, index);
                        if (hit2 != null) return hit2;
                        break;
                }
            }
            return null;
        }
    }
}
