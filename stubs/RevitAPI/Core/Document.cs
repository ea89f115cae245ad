// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// The Document holds its elements by id. Tests and the example build a model with AddElement.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private readonly List<Element> _order = new List<Element>();
        private long _nextId = 100000;
        private View _activeView;

        public Document() : this(null) { }

        public Document(Application application)
        {
            Application = application ?? new Application();
            Create = new Autodesk.Revit.Creation.Document(this);
            Settings = new Settings(this);
        }

        public Application Application { get; set; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Settings Settings { get; }
        public string Title { get; set; } = "Project1";
        public string PathName { get; set; } = string.Empty;
        public bool IsFamilyDocument { get; set; }
        public bool IsLinked { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; set; }
        public bool IsValidObject { get; private set; } = true;
        public DisplayUnit DisplayUnitSystem { get; set; } = DisplayUnit.METRIC;
        public Units Units { get; set; } = new Units(UnitSystem.Metric);
        /// <summary>Revit's family document owner family (family documents only).</summary>
        public Family OwnerFamily { get; set; }

        /// <summary>True while a transaction (or sub-transaction) is open on this document.</summary>
        public bool IsModifiable => OpenTransaction != null;
        internal Transaction OpenTransaction { get; set; }

        /// <summary>The view shown to the user; settable by the host (tests/example).</summary>
        public View ActiveView
        {
            get => _activeView;
            set => _activeView = value;
        }

        public ProjectInfo ProjectInformation
        {
            get
            {
                var info = _order.OfType<ProjectInfo>().FirstOrDefault();
                if (info == null) info = AddElement(new ProjectInfo());
                return info;
            }
        }

        public Units GetUnits() => Units;

        // ---- model building (public here so tests and the example can build a model) ----

        /// <summary>Adds an element to the model: gives it an id (unless it carries a valid unused one) and a unique id.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (element.Id == null || element.Id == ElementId.InvalidElementId || _elements.ContainsKey(element.Id.Value))
                element.Id = new ElementId(_nextId++);
            else if (element.Id.Value >= _nextId) _nextId = element.Id.Value + 1;
            element.Document = this;
            if (string.IsNullOrEmpty(element.UniqueId))
                element.UniqueId = Guid.NewGuid().ToString() + "-" + element.Id.Value.ToString("x8");
            element.IsValidObject = true;
            _elements[element.Id.Value] = element;
            _order.Add(element);
            element.OnAdded();
            return element;
        }

        /// <summary>All elements of the model, in the order they were added.</summary>
        public IEnumerable<Element> Elements => _order;

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        public Element GetElement(string uniqueId) =>
            uniqueId == null ? null : _order.FirstOrDefault(e => e.UniqueId == uniqueId);

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>Deletes an element and the elements that depend on it (hosted instances, sub-components,
        /// view-owned elements of a deleted view). Returns all deleted ids.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var deleted = new List<ElementId>();
            DeleteRec(elementId, deleted);
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            foreach (var id in elementIds.ToList()) DeleteRec(id, deleted);
            return deleted;
        }

        private void DeleteRec(ElementId id, List<ElementId> deleted)
        {
            if (id == null || !_elements.TryGetValue(id.Value, out var e)) return;
            _elements.Remove(id.Value);
            _order.Remove(e);
            e.IsValidObject = false;
            deleted.Add(id);
            var dependents = _order.Where(o => o.DependsOn(id)).Select(o => o.Id).ToList();
            foreach (var d in dependents) DeleteRec(d, deleted);
            _joins.RemoveAll(j => j.Item1 == id.Value || j.Item2 == id.Value);
            if (_activeView != null && _activeView.Id == id) _activeView = null;
        }

        internal ElementId NextId() => new ElementId(_nextId++);

        /// <summary>Revit recomputes the model; here nothing is derived, so nothing happens.</summary>
        public void Regenerate() { }

        public bool Close(bool saveModified) { IsValidObject = false; return true; }
        public void Dispose() { }

        // ---- geometry joins (JoinGeometryUtils); the first id cuts the second ----
        internal readonly List<Tuple<long, long>> _joins = new List<Tuple<long, long>>();

        public override string ToString() => Title;
    }

    public partial class Settings
    {
        public Settings(Document document) { Categories = new Categories(document); }
        public Categories Categories { get; }
    }

    public partial class Units
    {
        private readonly Dictionary<string, FormatOptions> _formats = new Dictionary<string, FormatOptions>();
        public Units() : this(UnitSystem.Metric) { }
        public Units(UnitSystem unitSystem) { UnitSystem = unitSystem; }
        public UnitSystem UnitSystem { get; }

        /// <summary>Format of a spec; length defaults to millimetres in a metric project, feet otherwise.</summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            if (specTypeId != null && _formats.TryGetValue(specTypeId.TypeId, out var f)) return f;
            ForgeTypeId unit = UnitSystem == UnitSystem.Metric ? UnitTypeId.Millimeters : UnitTypeId.Feet;
            if (specTypeId == SpecTypeId.Area) unit = UnitSystem == UnitSystem.Metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet;
            if (specTypeId == SpecTypeId.Volume) unit = UnitSystem == UnitSystem.Metric ? UnitTypeId.CubicMeters : UnitTypeId.CubicFeet;
            if (specTypeId == SpecTypeId.Angle) unit = UnitTypeId.Degrees;
            return new FormatOptions(unit);
        }
    }

    public partial class FormatOptions
    {
        public FormatOptions() { }
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        public FormatOptions(ForgeTypeId unitTypeId, ForgeTypeId symbolTypeId) { UnitTypeId = unitTypeId; SymbolTypeId = symbolTypeId; }
        public ForgeTypeId SymbolTypeId { get; set; } = new ForgeTypeId();
        private ForgeTypeId _unit = new ForgeTypeId();
        public ForgeTypeId UnitTypeId { get => _unit; set => _unit = value; }
        public ForgeTypeId GetUnitTypeId() => _unit;
    }
}
