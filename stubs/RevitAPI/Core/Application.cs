// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Application services, exceptions, attributes, events, extensible storage and the creation factory.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Application() { }
        /// <summary>
        /// Settable here with a fixed default, unlike Revit, where the version is read-only and
        /// reports the running host.
        /// </summary>
        public string VersionNumber { get; set; } = "2025";
        public string VersionName { get; set; } = "Autodesk Revit 2025";
        public double ShortCurveTolerance => 0.00256026455729167;

        /// <summary>Documents the host has open (tests/example add them).</summary>
        public IList<Document> OpenDocuments { get; } = new List<Document>();
    }

    /// <summary>The application seen at start-up; Raise* methods let the host fire its events.</summary>
    public partial class ControlledApplication
    {
        internal Application Application { get; }

        public event EventHandler<Autodesk.Revit.DB.Events.DocumentOpenedEventArgs> DocumentOpened;
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class RevitAPIEventArgs : EventArgs
    {
    }

    public partial class RevitAPIPostDocEventArgs : RevitAPIEventArgs
    {
        public RevitAPIPostDocEventArgs(Document document) { Document = document; }
        public Document Document { get; }
        /// <summary>
        /// Always Succeeded in this stub, whose enum has no other member, unlike Revit, whose
        /// events can also report failure or cancellation.
        /// </summary>
        public RevitAPIEventStatus Status { get; set; } = RevitAPIEventStatus.Succeeded;
    }

    public enum RevitAPIEventStatus { Succeeded = 0 }

    public partial class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs { public DocumentOpenedEventArgs(Document document) : base(document) { } }
}

namespace Autodesk.Revit.Exceptions
{
    // Revit's exceptions derive from ApplicationException; here each derives from the matching System exception
    // so that code catching either kind behaves as with Revit.
    public partial class ArgumentException : System.ArgumentException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public partial class ArgumentNullException : System.ArgumentNullException
    {
        public ArgumentNullException(string paramName) : base(paramName) { }
    }

    public partial class ArgumentOutOfRangeException : System.ArgumentOutOfRangeException
    {
        public ArgumentOutOfRangeException() { }
        public ArgumentOutOfRangeException(string paramName) : base(paramName) { }
        public ArgumentOutOfRangeException(string paramName, string message) : base(paramName, message) { }
    }

    public partial class ArgumentsInconsistentException : System.ArgumentException
    {
        public ArgumentsInconsistentException() { }
        public ArgumentsInconsistentException(string message) : base(message) { }
    }

    public partial class InvalidOperationException : System.InvalidOperationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public partial class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }

    public partial class OperationCanceledException : System.OperationCanceledException
    {
        public OperationCanceledException() { }
        public OperationCanceledException(string message) : base(message) { }
    }

    public partial class FileNotFoundException : System.IO.FileNotFoundException
    {
        public FileNotFoundException() { }
        public FileNotFoundException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Application = 2 }

    /// <summary>A registered schema (Lookup finds schemas built with SchemaBuilder.Finish in this process).</summary>
    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> _registry = new Dictionary<Guid, Schema>();
        internal Schema(Guid guid) { GUID = guid; }
        public Guid GUID { get; }
        public string SchemaName { get; internal set; }
        public AccessLevel ReadAccessLevel { get; internal set; } = AccessLevel.Public;
        public AccessLevel WriteAccessLevel { get; internal set; } = AccessLevel.Public;
        internal List<Field> _fields = new List<Field>();
        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);
        public static Schema Lookup(Guid guid) { lock (_registry) return _registry.TryGetValue(guid, out var s) ? s : null; }
        internal static void Register(Schema s) { lock (_registry) _registry[s.GUID] = s; }
    }

    public partial class Field
    {
        internal Field(Schema schema, string name, Type valueType) { Schema = schema; FieldName = name; ValueType = valueType; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
        internal ForgeTypeId Spec { get; set; }
    }

    public partial class FieldBuilder
    {
        private readonly Field _field;
        internal FieldBuilder(Field field) { _field = field; }
        public FieldBuilder SetSpec(ForgeTypeId specTypeId) { _field.Spec = specTypeId; return this; }
    }

    public partial class SchemaBuilder
    {
        private readonly Schema _schema;
        public SchemaBuilder(Guid guid) { _schema = new Schema(guid); }
        public SchemaBuilder SetSchemaName(string name) { _schema.SchemaName = name; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _schema.ReadAccessLevel = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _schema.WriteAccessLevel = level; return this; }
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            var f = new Field(_schema, fieldName, fieldType);
            _schema._fields.Add(f);
            return new FieldBuilder(f);
        }
        public Schema Finish() { Schema.Register(_schema); return _schema; }
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Guid schemaGuid) { Schema = Schema.Lookup(schemaGuid); }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        /// <summary>
        /// A field that is not in the schema, or a stored value of another type, gives default
        /// here; Revit throws for a field name the schema does not define.
        /// </summary>
        public T Get<T>(string fieldName) => _values.TryGetValue(fieldName, out var v) && v is T t ? t : default;

        public void Set<T>(string fieldName, T value)
        {
            if (Schema?.GetField(fieldName) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not in the schema.");
            _values[fieldName] = value;
        }
        public void Set<T>(Field field, T value) => Set(field.FieldName, value);
        /// <summary>
        /// The unit argument is ignored and the value is stored as given, unlike Revit, which
        /// converts it from that unit to internal units.
        /// </summary>
        public void Set<T>(string fieldName, T value, ForgeTypeId unitTypeId) => Set(fieldName, value);
        public void Set<T>(Field field, T value, ForgeTypeId unitTypeId) => Set(field.FieldName, value);
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class ItemFactoryBase
    {
        internal ItemFactoryBase() { }
    }

    /// <summary>doc.Create: creation methods add elements to the Document.</summary>
    public partial class Document : ItemFactoryBase
    {
        private readonly Autodesk.Revit.DB.Document _document;
        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        private FamilyInstance Place(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType, View view = null)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(symbol));
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var fi = new FamilyInstance
            {
                Symbol = symbol, Host = host, StructuralType = structuralType,
                Location = new LocationPoint(location),
                LevelId = level?.Id ?? host?.LevelId ?? ElementId.InvalidElementId,
                OwnerViewId = view?.Id ?? ElementId.InvalidElementId
            };
            if (host is Wall w && w.Location is LocationCurve lc && lc.Curve is Line line)
            {
                fi.HandOrientation = line.Direction;
                fi.FacingOrientation = w.Orientation;
            }
            _document.AddElement(fi);
            if (fi.LevelId != ElementId.InvalidElementId) fi.SetParameter(BuiltInParameter.FAMILY_LEVEL_PARAM, fi.LevelId);
            return fi;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) => Place(location, symbol, null, null, structuralType);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) => Place(location, symbol, null, level, structuralType);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) => Place(location, symbol, host, level, structuralType);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host, StructuralType structuralType)
        {
            var fi = Place(location, symbol, host, null, structuralType);
            fi.HandOrientation = referenceDirection.Normalize();
            return fi;
        }
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            var fi = Place(curve.Evaluate(0.5, true), symbol, null, level, structuralType);
            fi.Location = new LocationCurve(curve);
            return fi;
        }

        /// <summary>Rectangular wall opening between two corner points.</summary>
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            var op = new Opening { Host = wall, IsRectBoundary = true, BoundaryRect = new List<XYZ> { pntStart, pntEnd }, LevelId = wall.LevelId };
            return _document.AddElement(op);
        }

        /// <summary>Linear dimension owned by the view; needs two or more references (Revit refuses fewer).</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (references == null || references.Size < 2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("At least two references are needed for a dimension.");
            var dim = new Dimension { OwnerViewId = view.Id, Curve = line, References = references, DimensionShape = DimensionShape.Linear };
            var type = dimensionType ?? _document.Elements.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear);
            if (type != null) dim.ChangeTypeId(type.Id);
            return _document.AddElement(dim);
        }
    }
}
