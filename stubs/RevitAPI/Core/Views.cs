// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Views keep their settings, hidden elements and per-element graphic overrides.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        private HashSet<long> _hidden = new HashSet<long>();
        private HashSet<long> _hiddenCategories = new HashSet<long>();
        private Dictionary<long, OverrideGraphicSettings> _overrides = new Dictionary<long, OverrideGraphicSettings>();
        private HashSet<long> _temporaryIsolated;
        private HashSet<long> _temporaryHidden = new HashSet<long>();

        public View() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Views;

        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public int Scale { get; set; } = 100;
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ(new XYZ(-100, -100, -100), new XYZ(100, 100, 100));
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public Level GenLevel { get; set; }
        public bool IsTemplate { get; set; }
        public bool IsAssemblyView { get; set; }
        public bool CanBePrinted { get; set; } = true;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        /// <summary>
        /// Builds the title from the enum name, so a floor plan reads FloorPlan: Level 1, whereas
        /// Revit uses the display name of the view type, as in Floor Plan: Level 1.
        /// </summary>
        public string Title => ViewType + ": " + Name;
        public ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// The option argument is ignored here, while Revit also decides by option; for example, 3D
        /// views cannot be duplicated as dependent.
        /// </summary>
        public bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate && ViewType != ViewType.ProjectBrowser && ViewType != ViewType.SystemBrowser;

        // ---- visibility ----
        public void HideElements(ICollection<ElementId> elementIds) { foreach (var id in elementIds) _hidden.Add(id.Value); }
        public void UnhideElements(ICollection<ElementId> elementIds) { foreach (var id in elementIds) _hidden.Remove(id.Value); }
        internal bool IsElementHidden(ElementId id) => _hidden.Contains(id.Value);
        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.Contains(categoryId.Value);

        public void IsolateElementsTemporary(ICollection<ElementId> ids) => _temporaryIsolated = new HashSet<long>(ids.Select(i => i.Value));
        /// <summary>
        /// The mode argument is ignored, and only the temporary hide and isolate sets are checked.
        /// </summary>
        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId id) =>
            !_temporaryHidden.Contains(id.Value) && (_temporaryIsolated == null || _temporaryIsolated.Contains(id.Value));

        /// <summary>What FilteredElementCollector(doc, viewId) returns: elements owned by this view, and
        /// model elements (not types, not views, not owned by another view, no levels in plans/3D) that
        /// are not hidden here (by element, by category or temporarily). View range and crop are not applied.</summary>
        internal protected virtual bool IsElementVisible(Element e)
        {
            if (e is ElementType || e is View) return false;
            if (e.OwnerViewId == Id) return !IsElementHidden(e.Id);
            if (e.ViewSpecific) return false;
            if (e is Level && (this is ViewPlan || this is View3D)) return false;
            if (e is ProjectInfo || e is Material || e is Family || e is Phase || e is GraphicsStyle || e is FillPatternElement || e is LinePatternElement) return false;
            if (IsElementHidden(e.Id)) return false;
            if (e.Category != null && GetCategoryHidden(e.Category.Id)) return false;
            return IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, e.Id);
        }

        // ---- graphics ----
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _overrides.TryGetValue(elementId.Value, out var o) ? o : new OverrideGraphicSettings();
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings settings) => _overrides[elementId.Value] = settings;
        private Dictionary<long, OverrideGraphicSettings> _catOverrides = new Dictionary<long, OverrideGraphicSettings>();

        /// <summary>Copies the view (settings, hidden elements, overrides) as a new view in the document.</summary>
        public virtual ElementId Duplicate(ViewDuplicateOption option)
        {
            if (!CanViewBeDuplicated(option)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated.");
            var copy = (View)MemberwiseClone();
            copy.ResetIdentity();
            copy.CopyViewState(this);
            // This always appends Copy 1, so duplicating the same view twice gives two views with
            // the same name, whereas Revit keeps view names unique and numbers further copies Copy
            // 2, Copy 3 and so on.
            copy.Name = Name + " Copy 1";
            if (option == ViewDuplicateOption.AsDependent) copy.PrimaryViewId = Id;
            Document.AddElement(copy);
            if (option == ViewDuplicateOption.WithDetailing)
                foreach (var owned in Document.Elements.Where(e => e.OwnerViewId == Id).ToList())
                    Autodesk.Revit.DB.ElementTransformUtils.CopyOwned(owned, copy.Id);
            return copy.Id;
        }

        private void CopyViewState(View source)
        {
            _hidden = new HashSet<long>(source._hidden);
            _hiddenCategories = new HashSet<long>(source._hiddenCategories);
            _overrides = new Dictionary<long, OverrideGraphicSettings>(source._overrides);
            _catOverrides = new Dictionary<long, OverrideGraphicSettings>(source._catOverrides);
            _temporaryHidden = new HashSet<long>();
            _temporaryIsolated = null;
        }

        internal protected override bool DependsOn(ElementId id) => base.DependsOn(id) || PrimaryViewId == id;
    }

    /// <summary>
    /// Revit's enum has more modes, such as RevealHiddenElements, but this stub defines only
    /// TemporaryHideIsolate.
    /// </summary>
    public enum TemporaryViewMode { TemporaryHideIsolate = 1 }

    public partial class TableView : View { }

    public partial class ViewPlan : View
    {
        public ViewPlan() { ViewType = ViewType.FloorPlan; }
        private PlanViewRange _range = new PlanViewRange();

        /// <summary>Creates a plan view of the level (its type's ViewFamily chooses floor/ceiling/structural plan).</summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var vft = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var type = vft?.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan
                : vft?.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan
                : vft?.ViewFamily == ViewFamily.AreaPlan ? ViewType.AreaPlan : ViewType.FloorPlan;
            var v = new ViewPlan { ViewType = type, GenLevel = level, Name = level.Name, LevelId = levelId };
            v.ChangeTypeId(viewFamilyTypeId);
            return document.AddElement(v);
        }

        public PlanViewRange GetViewRange() => _range;
    }

    /// <summary>Plan view range: level ids and offsets (feet) per plane; default cut plane 4 ft above the view's level.</summary>
    public partial class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, ElementId> _levels = new Dictionary<PlanViewPlane, ElementId>();
        private readonly Dictionary<PlanViewPlane, double> _offsets = new Dictionary<PlanViewPlane, double>
        {
            { PlanViewPlane.TopClipPlane, 7.5 }, { PlanViewPlane.CutPlane, 4.0 }, { PlanViewPlane.BottomClipPlane, 0 }, { PlanViewPlane.ViewDepthPlane, 0 }, { PlanViewPlane.UnderlayBottom, 0 }
        };
        public static ElementId Current => new ElementId(-1L);
        public ElementId GetLevelId(PlanViewPlane plane) => _levels.TryGetValue(plane, out var id) ? id : Current;
        public double GetOffset(PlanViewPlane plane) => _offsets.TryGetValue(plane, out var o) ? o : 0;
    }

    public partial class ViewSection : View
    {
        public ViewSection() { ViewType = ViewType.Section; }
    }

    public partial class View3D : View
    {
        public View3D() { ViewType = ViewType.ThreeD; ViewDirection = new XYZ(-1, 1, -1).Normalize(); }
    }

    public partial class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Sheets;
        private string _number = string.Empty;
        public string SheetNumber { get => _number; set => _number = value ?? string.Empty; }

        /// <summary>Creates a sheet numbered after the existing ones, with a title block instance when a type is given.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            int n = document.Elements.OfType<ViewSheet>().Count() + 1;
            string number = "A" + n;
            while (document.Elements.OfType<ViewSheet>().Any(s => s.SheetNumber == number)) number = "A" + (++n);
            var sheet = document.AddElement(new ViewSheet { SheetNumber = number, Name = "Unnamed" });
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
            {
                var sym = document.GetElement(titleBlockTypeId) as FamilySymbol
                    ?? throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
                var tb = new FamilyInstance { Symbol = sym, OwnerViewId = sheet.Id, Location = new LocationPoint(XYZ.Zero) };
                tb.SetCategory(BuiltInCategory.OST_TitleBlocks);
                document.AddElement(tb);
            }
            return sheet;
        }

        /// <summary>Views placed on this sheet through viewports.</summary>
        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(vp => vp.SheetId == Id).Select(vp => vp.ViewId));

        public IList<ElementId> GetAllViewports() =>
            Document.Elements.OfType<Viewport>().Where(vp => vp.SheetId == Id).Select(vp => vp.Id).ToList();
    }

    /// <summary>A view placed on a sheet.</summary>
    public partial class Viewport : Element
    {
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Viewports;
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        private XYZ _center = XYZ.Zero;
        public XYZ GetBoxCenter() => _center;
        public void SetBoxCenter(XYZ center) => _center = center;

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View;
            if (view == null || view is ViewSheet || view.IsTemplate || !(document.GetElement(viewSheetId) is ViewSheet)) return false;
            if (view is ViewSchedule) return false;
            // a non-legend view can be on one sheet only
            return view.ViewType == ViewType.Legend || !document.Elements.OfType<Viewport>().Any(vp => vp.ViewId == viewId);
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            var vp = new Viewport { SheetId = viewSheetId, ViewId = viewId, OwnerViewId = viewSheetId };
            vp.SetBoxCenter(point);
            return document.AddElement(vp);
        }

        internal protected override bool DependsOn(ElementId id) => base.DependsOn(id) || ViewId == id;
    }

    public partial class ViewSchedule : TableView
    {
        public ViewSchedule() { ViewType = ViewType.Schedule; }
        public bool IsTitleblockRevisionSchedule { get; set; }
        public bool IsInternalKeynoteSchedule { get; set; }
    }

    public partial class ViewFamilyType : ElementType
    {
        public ViewFamilyType() { }
        public ViewFamily ViewFamily { get; set; } = ViewFamily.FloorPlan;
    }

    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            foreach (var p in typeof(OverrideGraphicSettings).GetProperties()) if (p.CanWrite) p.SetValue(this, p.GetValue(other));
        }

        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public int ProjectionLineWeight { get; private set; } = -1;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public int CutLineWeight { get; private set; } = -1;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public int Transparency { get; private set; }
        public bool Halftone { get; private set; }

        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { ProjectionLinePatternId = id; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int w) { ProjectionLineWeight = w; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color c) { CutLineColor = c; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int w) { CutLineWeight = w; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfaceForegroundPatternColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool v) { IsSurfaceForegroundPatternVisible = v; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int t) { Transparency = t; return this; }
        public OverrideGraphicSettings SetHalftone(bool h) { Halftone = h; return this; }
    }
}
