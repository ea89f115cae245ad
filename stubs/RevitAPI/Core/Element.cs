// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Elements hold what whoever built the model gave them: parameters, bounding box, geometry, location.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public partial class Element : IDisposable
    {
        private List<Parameter> _parameters = new List<Parameter>();
        private string _name = string.Empty;
        private Category _category;

        public Element() { }

        /// <summary>Creates the element and adds it to <paramref name="document"/>.</summary>
        public Element(Document document) { document?.AddElement(this); }

        /// <summary>
        /// Id, UniqueId, Document and IsValidObject are settable here so that Document.AddElement
        /// and deletion can assign them. In Revit all four are read-only.
        /// </summary>
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string UniqueId { get; set; }
        public Document Document { get; set; }
        public bool IsValidObject { get; set; } = true;

        public virtual string Name { get => _name; set => _name = value ?? string.Empty; }

        /// <summary>Category; defaults to the one this class usually carries (see DefaultCategory).</summary>
        public virtual Category Category
        {
            get => _category ?? (DefaultCategory == BuiltInCategory.INVALID ? null : Category.GetCategory(Document, DefaultCategory));
            set => _category = value;
        }

        /// <summary>Sets the category by its built-in value (model-building helper).</summary>
        public void SetCategory(BuiltInCategory category) => _category = Category.GetCategory(Document, category);

        protected virtual BuiltInCategory DefaultCategory => BuiltInCategory.INVALID;

        public Location Location { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public bool Pinned { get; set; }
        /// <summary>
        /// Always true and the view is ignored, unlike Revit, which answers false for elements that
        /// cannot be hidden in the given view.
        /// </summary>
        public bool CanBeHidden(View view) => true;
        public bool IsHidden(View view) => view != null && view.IsElementHidden(Id);

        // ---- type ----
        private ElementId _typeId = ElementId.InvalidElementId;
        public virtual ElementId GetTypeId() => _typeId;
        /// <summary>
        /// Stores any id without a check, whereas Revit rejects an id that is not a valid type for
        /// the element.
        /// </summary>
        public virtual ElementId ChangeTypeId(ElementId typeId) { _typeId = typeId; return Id; }
        public bool IsValidType(ElementId typeId) => Document?.GetElement(typeId) is ElementType;

        // ---- parameters ----
        public ParameterSet Parameters
        {
            get { var set = new ParameterSet(); foreach (var p in _parameters) set.Insert(p); return set; }
        }

        public IList<Parameter> GetOrderedParameters() => _parameters.ToList();
        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            _parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId && parameterId != BuiltInParameter.INVALID);
        public Parameter get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        public Parameter get_Parameter(Definition definition) => _parameters.FirstOrDefault(p => p.Definition == definition || p.Definition.Name == definition?.Name);

        /// <summary>Adds a parameter (model-building helper). Value may be null.</summary>
        public Parameter AddParameter(string name, StorageType storageType, object value = null, bool isReadOnly = false) =>
            AddParameter(new Parameter(this, new InternalDefinition(name, BuiltInParameter.INVALID), storageType, value) { IsReadOnly = isReadOnly });

        /// <summary>Adds a built-in parameter (model-building helper); its name defaults to the enum name.</summary>
        public Parameter AddParameter(BuiltInParameter builtInParameter, StorageType storageType, object value = null, bool isReadOnly = false, string name = null) =>
            AddParameter(new Parameter(this, new InternalDefinition(name ?? builtInParameter.ToString(), builtInParameter), storageType, value) { IsReadOnly = isReadOnly });

        /// <summary>Adds a shared parameter (model-building helper).</summary>
        public Parameter AddSharedParameter(string name, Guid guid, StorageType storageType, object value = null) =>
            AddParameter(new Parameter(this, new ExternalDefinition(name, guid), storageType, value) { IsShared = true, GUID = guid });

        public Parameter AddParameter(Parameter parameter)
        {
            parameter.Element = this;
            _parameters.Add(parameter);
            return parameter;
        }

        /// <summary>Sets (adding when missing) a named parameter; the storage type follows the value
        /// (double, int/bool, string, ElementId). Model-building helper: ignores read-only.</summary>
        public Parameter SetParameter(string name, object value)
        {
            var p = LookupParameter(name) ?? AddParameter(name, Parameter.StorageOf(value));
            p.RawValue = Parameter.Normalize(value);
            return p;
        }

        /// <summary>Sets (adding when missing) a built-in parameter; see <see cref="SetParameter(string, object)"/>.</summary>
        public Parameter SetParameter(BuiltInParameter builtInParameter, object value)
        {
            var p = get_Parameter(builtInParameter) ?? AddParameter(builtInParameter, Parameter.StorageOf(value));
            p.RawValue = Parameter.Normalize(value);
            return p;
        }

        // ---- stored geometry ----
        private Dictionary<long, BoundingBoxXYZ> _viewBoxes = new Dictionary<long, BoundingBoxXYZ>();

        /// <summary>Model bounding box returned by get_BoundingBox (set by whoever builds the model).</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }

        /// <summary>Bounding box for one view (falls back to <see cref="BoundingBox"/>).</summary>
        public void SetBoundingBox(View view, BoundingBoxXYZ box) => _viewBoxes[view.Id.Value] = box;

        /// <summary>
        /// Returns the stored box for the view when one was set for it, else the model box, or null
        /// when none was stored. Revit computes the box from the element's geometry.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (view != null && _viewBoxes.TryGetValue(view.Id.Value, out var b)) return b;
            return BoundingBox;
        }

        /// <summary>Geometry returned by get_Geometry (set by whoever builds the model).</summary>
        public GeometryElement Geometry { get; set; }

        /// <summary>
        /// The options are ignored: the stored geometry comes back whatever the detail level or
        /// view, with references assigned on each call. Revit builds the geometry to suit the
        /// options.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options)
        {
            if (Geometry == null) return null;
            int index = 0;
            Geometry.AssignReferences(this, ref index);
            return Geometry;
        }

        // ---- extensible storage ----
        private Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();
        public Entity GetEntity(Schema schema) => schema != null && _entities.TryGetValue(schema.GUID, out var e) ? e : new Entity();
        /// <summary>
        /// No open transaction is required here, whereas Revit throws when extensible storage is
        /// written outside a transaction.
        /// </summary>
        public void SetEntity(Entity entity) { if (entity?.Schema != null) _entities[entity.Schema.GUID] = entity; }

        /// <summary>
        /// Always an empty list here, while Revit returns the materials used by the element's
        /// geometry.
        /// </summary>
        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => new List<ElementId>();

        /// <summary>True when deleting <paramref name="id"/> must delete this element too.</summary>
        internal protected virtual bool DependsOn(ElementId id) => OwnerViewId == id;

        /// <summary>Called once the element is in a document.</summary>
        internal protected virtual void OnAdded() { }

        public void Dispose() { }
        public override string ToString() => GetType().Name + " " + Id;
    }

    public partial class ElementType : Element
    {
        public ElementType() { }
        public string FamilyName { get; set; } = string.Empty;

        /// <summary>Copies the type (its name and parameters) into a new element of the same class.</summary>
        public virtual ElementType Duplicate(string name)
        {
            if (Document != null && Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use for this element type.");
            var copy = (ElementType)MemberwiseCloneElement();
            copy.Name = name;
            Document?.AddElement(copy);
            return copy;
        }

        /// <summary>A shallow copy with a fresh id and its own copies of the parameters.</summary>
        protected virtual Element MemberwiseCloneElement()
        {
            var c = (ElementType)MemberwiseClone();
            c.ResetIdentity();
            return c;
        }
    }

    public partial class Element
    {
        internal void ResetIdentity()
        {
            Id = ElementId.InvalidElementId;
            UniqueId = null;
            IsValidObject = true;
            var old = _parameters;
            _parameters = new List<Parameter>();
            foreach (var p in old) AddParameter(new Parameter(this, p.Definition, p.StorageType, p.RawValue) { IsReadOnly = p.IsReadOnly, IsShared = p.IsShared, GUID = p.GUID, ValueString = p.ValueString });
            _viewBoxes = new Dictionary<long, BoundingBoxXYZ>(_viewBoxes);
            _entities = new Dictionary<Guid, Entity>(_entities);
        }
    }

    public partial class ProjectInfo : Element
    {
        public string Number { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string BuildingName { get; set; } = string.Empty;
        public string OrganizationName { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string IssueDate { get; set; } = string.Empty;
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_ProjectInformation;
    }

    // ---------------- parameters ----------------

    public abstract partial class Definition
    {
        protected Definition(string name) { Name = name; }
        public string Name { get; set; }
        public ForgeTypeId TypeId { get; set; } = new ForgeTypeId();
        public ForgeTypeId GroupTypeId { get; set; } = new ForgeTypeId();
        public ForgeTypeId GetDataType() => TypeId;
        public ForgeTypeId GetGroupTypeId() => GroupTypeId;
    }

    public partial class InternalDefinition : Definition
    {
        public InternalDefinition(string name, BuiltInParameter builtInParameter) : base(name) { BuiltInParameter = builtInParameter; }
        public BuiltInParameter BuiltInParameter { get; }
        public ElementId Id => BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(BuiltInParameter) : ElementId.InvalidElementId;
    }

    public partial class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name, Guid guid) : base(name) { GUID = guid; }
        public Guid GUID { get; }
        public string Description { get; set; } = string.Empty;
    }

    public partial class Parameter
    {
        public Parameter(Element element, Definition definition, StorageType storageType, object value = null)
        {
            Element = element; Definition = definition; StorageType = storageType; RawValue = Normalize(value);
        }

        public Element Element { get; internal set; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool IsShared { get; set; }
        public Guid GUID { get; set; }
        public bool HasValue => RawValue != null;
        /// <summary>Built-in parameters: the enum value; others: one id per name in the document (Revit's ParameterElement id).</summary>
        public ElementId Id => (Definition as InternalDefinition)?.BuiltInParameter is BuiltInParameter b && b != BuiltInParameter.INVALID
            ? new ElementId(b)
            : Element?.Document?.ParameterIdFor(Definition.Name) ?? ElementId.InvalidElementId;
        /// <summary>Display text returned by AsValueString when set; otherwise the value is formatted plainly.</summary>
        public string ValueString { get; set; }

        /// <summary>The stored value: double, int, string or ElementId (null = no value).</summary>
        public object RawValue { get; set; }

        public double AsDouble() => RawValue is double d ? d : RawValue is int i && StorageType == StorageType.Double ? i : 0.0;
        public int AsInteger() => RawValue is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? RawValue as string : null;
        public ElementId AsElementId() => RawValue as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString()
        {
            if (ValueString != null) return ValueString;
            switch (StorageType)
            {
                // Without a stored ValueString, a double is printed in internal units with up to
                // three decimals and no unit symbol, e.g. 3.28084 gives "3.281". Revit formats it
                // by the project's display units.
                case StorageType.Double: return HasValue ? AsDouble().ToString("0.###", CultureInfo.InvariantCulture) : null;
                case StorageType.Integer: return HasValue ? AsInteger().ToString(CultureInfo.InvariantCulture) : null;
                case StorageType.String: return AsString();
                case StorageType.ElementId:
                    var id = AsElementId();
                    return Element?.Document?.GetElement(id)?.Name ?? (id == ElementId.InvalidElementId ? "" : null);
                default: return null;
            }
        }

        public bool Set(double value) => SetChecked(StorageType.Double, value);
        public bool Set(int value) => SetChecked(StorageType.Integer, value);
        public bool Set(string value) => SetChecked(StorageType.String, value);
        public bool Set(ElementId value) => SetChecked(StorageType.ElementId, value);

        /// <summary>
        /// Unlike Revit, which throws when a parameter is set outside an open transaction, this
        /// stub sets the value at any time.
        /// </summary>
        private bool SetChecked(StorageType type, object value)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (type != StorageType) return false;
            if (value is double d && (double.IsNaN(d) || double.IsInfinity(d)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The value is not a finite number.");
            RawValue = value;
            ValueString = null;
            return true;
        }

        internal static StorageType StorageOf(object value)
        {
            switch (value)
            {
                case double _: case float _: case decimal _: return StorageType.Double;
                case int _: case long _: case bool _: case short _: return StorageType.Integer;
                case ElementId _: return StorageType.ElementId;
                case string _: return StorageType.String;
                default: return StorageType.String;
            }
        }

        internal static object Normalize(object value)
        {
            switch (value)
            {
                case float f: return (double)f;
                case decimal m: return (double)m;
                case long l: return (int)l;
                case short s: return (int)s;
                case bool b: return b ? 1 : 0;
                default: return value;
            }
        }

        public override string ToString() => Definition?.Name;
    }

    public partial class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items = new List<Parameter>();
        public bool Insert(Parameter p) { if (_items.Contains(p)) return false; _items.Add(p); return true; }
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    // ---------------- categories ----------------

    /// <summary>A category, one shared instance per BuiltInCategory (Id = the enum value).</summary>
    public partial class Category
    {
        /// <summary>
        /// There is one process-wide instance per built-in category, shared by every document, and
        /// the document argument of GetCategory is ignored. In Revit, categories belong to a
        /// document.
        /// </summary>
        private static readonly Dictionary<BuiltInCategory, Category> _builtIn = new Dictionary<BuiltInCategory, Category>();
        private readonly List<Category> _subs = new List<Category>();

        public Category(BuiltInCategory builtInCategory, string name = null, CategoryType type = CategoryType.Model)
        {
            BuiltInCategory = builtInCategory;
            Id = new ElementId(builtInCategory);
            Name = name ?? DisplayName(builtInCategory);
            CategoryType = type;
        }

        public ElementId Id { get; set; }
        public string Name { get; set; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; set; }
        public Material Material { get; set; }

        public CategoryNameMap SubCategories
        {
            get { var m = new CategoryNameMap(); foreach (var s in _subs) m.Insert(s.Name, s); return m; }
        }

        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            if (categoryId == BuiltInCategory.INVALID) return null;
            lock (_builtIn)
            {
                if (!_builtIn.TryGetValue(categoryId, out var c))
                    _builtIn[categoryId] = c = new Category(categoryId, null, TypeOf(categoryId));
                return c;
            }
        }

        public static Category GetCategory(Document document, ElementId categoryId) =>
            categoryId != null && Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value) ? GetCategory(document, (BuiltInCategory)(int)categoryId.Value) : null;

        private static CategoryType TypeOf(BuiltInCategory c)
        {
            string n = c.ToString();
            return n.EndsWith("Tags") || n == "OST_Dimensions" || n == "OST_TextNotes" || n == "OST_Grids" || n == "OST_Levels"
                || n == "OST_Viewports" || n == "OST_TitleBlocks" || n == "OST_Sheets" || n == "OST_Views" || n == "OST_GenericAnnotation"
                || n == "OST_RoomSeparationLines" || n == "OST_ScheduleGraphics"
                ? (n == "OST_Sheets" || n == "OST_Views" ? CategoryType.Internal : CategoryType.Annotation)
                : CategoryType.Model;
        }

        /// <summary>"OST_StructuralFraming" becomes "Structural Framing".</summary>
        private static string DisplayName(BuiltInCategory c)
        {
            // Names come from the enum text rather than from Revit, so some differ. OST_MEPSpaces
            // gives "MEPSpaces", since no space is added between two capitals, where Revit shows
            // "Spaces".
            string n = c.ToString();
            if (n.StartsWith("OST_")) n = n.Substring(4);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                if (i > 0 && char.IsUpper(n[i]) && char.IsLower(n[i - 1])) sb.Append(' ');
                sb.Append(n[i] == '_' ? ' ' : n[i]);
            }
            return sb.ToString();
        }

        public override string ToString() => Name;
    }

    public partial class Categories : IEnumerable<Category>
    {
        private readonly Document _document;
        internal Categories(Document document) { _document = document; }
        /// <summary>
        /// Lists every enum value except INVALID, including values that Revit leaves out of a
        /// document's category list.
        /// </summary>
        private List<Category> All() =>
            Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID)
                .Select(c => Category.GetCategory(_document, c)).ToList();
        public IEnumerator<Category> GetEnumerator() => All().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CategoryNameMap : IEnumerable<Category>
    {
        private readonly Dictionary<string, Category> _items = new Dictionary<string, Category>();
        public bool Insert(string key, Category c) { if (_items.ContainsKey(key)) return false; _items[key] = c; return true; }
        public IEnumerator<Category> GetEnumerator() => _items.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ---------------- element sets ----------------

    public partial class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> _items = new List<Element>();
        public ElementSet() { }
        public int Size => _items.Count;
        public bool Insert(Element e) { if (_items.Contains(e)) return false; _items.Add(e); return true; }
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    // ---------------- locations ----------------

    public partial class Location
    {
        public virtual bool Move(XYZ translation) => false;
        public virtual bool Rotate(Line axis, double angle) => false;
    }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point, double rotation = 0) { Point = point; Rotation = rotation; }
        public XYZ Point { get; set; } = XYZ.Zero;
        /// <summary>Rotation about Z in radians.</summary>
        public double Rotation { get; set; }
        public override bool Move(XYZ translation) { Point = Point + translation; return true; }

        public override bool Rotate(Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            Point = t.OfPoint(Point);
            Rotation += axis.Direction.Z >= 0 ? angle : -angle;
            return true;
        }
    }

    public partial class LocationCurve : Location
    {
        public LocationCurve() { }
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
        public override bool Move(XYZ translation) { Curve = Curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }
        public override bool Rotate(Line axis, double angle) { Curve = Curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin)); return true; }
        private readonly bool[] _joinAllowed = { true, true };
        internal bool GetJoinAllowed(int end) => _joinAllowed[end];
        internal void SetJoinAllowed(int end, bool allowed) => _joinAllowed[end] = allowed;
    }
}
