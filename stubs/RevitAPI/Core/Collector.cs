// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// FilteredElementCollector filters the Document's elements for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _document;
        private IEnumerable<Element> _source;

        public FilteredElementCollector(Document document)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            _source = document.Elements;
        }

        /// <summary>Elements visible in the view: not element types, not views, not hidden in the view,
        /// and either model elements or elements owned by that view.</summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            var view = document.GetElement(viewId) as View
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view of this document.");
            if (view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is a template.");
            _source = document.Elements.Where(e => view.IsElementVisible(e));
        }

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            var src = _source;
            _source = src.Where(predicate);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Where(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category != null && e.Category.Id.Value == (long)category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category != null && e.Category.Id == categoryId);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        /// <summary>
        /// Filters run in the order they are added, quick and slow alike. Revit runs quick filters
        /// before slow ones, which changes the speed but not the result.
        /// </summary>
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude)
        {
            var set = new HashSet<long>(idsToExclude.Select(i => i.Value));
            return Where(e => !set.Contains(e.Id.Value));
        }

        /// <summary>
        /// Revit throws when elements are taken from a collector that has no filter applied. This
        /// stub instead returns every element of the document, or of the view.
        /// </summary>
        public IList<Element> ToElements() => _source.ToList();
        public ICollection<ElementId> ToElementIds() => _source.Select(e => e.Id).ToList();
        public ElementId FirstElementId() => _source.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _source.Count();

        public IEnumerator<Element> GetEnumerator() => _source.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Empty here, while Revit's collector releases native resources on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    // ---------------- filters ----------------

    public abstract partial class ElementFilter : IDisposable
    {
        protected ElementFilter(bool inverted = false) { Inverted = inverted; }
        public bool Inverted { get; }
        protected abstract bool Matches(Element element);
        public bool PassesFilter(Element element) => element != null && Matches(element) != Inverted;
        public void Dispose() { }
    }

    public abstract partial class ElementQuickFilter : ElementFilter
    {
        protected ElementQuickFilter(bool inverted = false) : base(inverted) { }
    }

    public abstract partial class ElementSlowFilter : ElementFilter
    {
        protected ElementSlowFilter(bool inverted = false) : base(inverted) { }
    }

    public abstract partial class ElementLogicalFilter : ElementFilter
    {
        protected readonly List<ElementFilter> _filters;
        protected ElementLogicalFilter(IEnumerable<ElementFilter> filters) { _filters = filters.ToList(); }
    }

    public partial class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : base(new[] { filter1, filter2 }) { }
        protected override bool Matches(Element e) => _filters.All(f => f.PassesFilter(e));
    }

    public partial class ElementCategoryFilter : ElementQuickFilter
    {
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { CategoryId = categoryId; }
        public ElementId CategoryId { get; }
        protected override bool Matches(Element e) => e.Category != null && e.Category.Id == CategoryId;
    }

    public partial class ElementLevelFilter : ElementQuickFilter
    {
        public ElementLevelFilter(ElementId levelId) { LevelId = levelId; }
        public ElementId LevelId { get; }
        protected override bool Matches(Element e) => e.LevelId == LevelId;
    }

    public partial class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<long> _ids;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted) { _ids = new HashSet<long>(categories.Select(c => (long)c)); }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted) { _ids = new HashSet<long>(categoryIds.Select(c => c.Value)); }
        protected override bool Matches(Element e) => e.Category != null && _ids.Contains(e.Category.Id.Value);
    }

    /// <summary>Elements whose stored model bounding box intersects the outline (tolerance widens it).</summary>
    public partial class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { Outline = outline; Tolerance = tolerance; }
        public Outline Outline { get; }
        public double Tolerance { get; }
        protected override bool Matches(Element e)
        {
            var b = e.get_BoundingBox(null);
            if (b == null) return false;
            return new Outline(b.Transform.OfPoint(b.Min), b.Transform.OfPoint(b.Max)).Intersects(Outline, Tolerance);
        }
    }

    /// <summary>Elements whose stored bounding box intersects the given element's stored bounding box
    /// (Revit intersects solids; here the stored boxes stand for them).</summary>
    public partial class ElementIntersectsElementFilter : ElementSlowFilter
    {
        public ElementIntersectsElementFilter(Element element) : this(element, false) { }
        public ElementIntersectsElementFilter(Element element, bool inverted) : base(inverted) { Element = element; }
        public Element Element { get; }
        protected override bool Matches(Element e)
        {
            if (e.Id == Element.Id) return false;
            var a = Element.get_BoundingBox(null); var b = e.get_BoundingBox(null);
            if (a == null || b == null) return false;
            return new Outline(a.Min, a.Max).Intersects(new Outline(b.Min, b.Max), 0);
        }
    }
}
