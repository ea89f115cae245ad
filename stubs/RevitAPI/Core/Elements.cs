// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Common element classes; their values are what whoever built the model stored on them.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public partial class Level : Element
    {
        public Level() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Levels;
        /// <summary>Elevation in feet relative to the project base point.</summary>
        public double Elevation { get; set; }
        /// <summary>Elevation from the internal origin; the stand-in's base points sit there, so it equals Elevation.</summary>
        public double ProjectElevation => Elevation;

        public static Level Create(Document document, double elevation)
        {
            int n = document.Elements.OfType<Level>().Count() + 1;
            return document.AddElement(new Level { Elevation = elevation, Name = "Level " + n });
        }
    }

    public partial class Phase : Element
    {
        public Phase() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Phases;
    }

    public partial class Grid : Element
    {
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Grids;
        public Curve Curve { get; set; }

        public static Grid Create(Document document, Line line)
        {
            int n = document.Elements.OfType<Grid>().Count() + 1;
            return document.AddElement(new Grid { Curve = line, Name = n.ToString() });
        }

        public static Grid Create(Document document, Arc arc)
        {
            int n = document.Elements.OfType<Grid>().Count() + 1;
            return document.AddElement(new Grid { Curve = arc, Name = n.ToString() });
        }
    }

    public partial class Sketch : Element
    {
    }

    public partial class GraphicsStyle : Element
    {
    }

    public partial class Color
    {
        private readonly bool _valid;
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; _valid = true; }
        private Color() { _valid = false; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public bool IsValid => _valid;
        public static Color InvalidColorValue => new Color();
    }

    public partial class Material : Element
    {
        public Material() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Materials;
        public Color Color { get; set; } = new Color(127, 127, 127);
        public string MaterialClass { get; set; } = string.Empty;
        public int Transparency { get; set; }

        public static ElementId Create(Document document, string name)
        {
            if (document.Elements.OfType<Material>().Any(m => m.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use for a material.");
            return document.AddElement(new Material { Name = name }).Id;
        }

        /// <summary>
        /// Unlike Revit, whose Material.Duplicate throws ArgumentException when the name is already
        /// used by a material, this stub does no name check, so two materials can end up with the
        /// same name.
        /// </summary>
        public Material Duplicate(string name)
        {
            var copy = (Material)MemberwiseClone();
            copy.ResetIdentity();
            copy.Name = name;
            return Document.AddElement(copy);
        }
    }

    public partial class FillPattern
    {
        public FillPattern() { }
        public string Name { get; set; } = string.Empty;
        public FillPatternTarget Target { get; set; } = FillPatternTarget.Drafting;
    }

    public partial class FillPatternElement : Element
    {
        private FillPattern _pattern = new FillPattern();
        public FillPattern GetFillPattern() => _pattern;
        public void SetFillPattern(FillPattern pattern) { _pattern = pattern; Name = pattern.Name; }
        public override string Name { get => base.Name; set { base.Name = value; if (_pattern != null) _pattern.Name = value; } }

        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
            document.Elements.OfType<FillPatternElement>().FirstOrDefault(f => f.Name == name && f.GetFillPattern().Target == target);

        public static FillPatternElement Create(Document document, FillPattern pattern)
        {
            var e = new FillPatternElement();
            e.SetFillPattern(pattern);
            return document.AddElement(e);
        }
    }

    public partial class LinePatternElement : Element
    {
    }

    // ---------------- host objects ----------------

    public partial class HostObject : Element
    {
        /// <summary>Instances hosted by this element (doors, windows, openings...).</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts)
        {
            // Only Host links and HostWallId are checked here, and includeShadows and
            // includeSharedEmbeddedInserts are ignored. Revit uses those two flags to decide
            // whether shadow inserts and shared embedded inserts are returned.
            var list = new List<ElementId>();
            if (Document == null) return list;
            foreach (var e in Document.Elements)
            {
                if (e is FamilyInstance fi && fi.Host?.Id == Id) list.Add(e.Id);
                else if (e is Opening op && op.Host?.Id == Id && (addRectOpenings || !op.IsRectBoundary)) list.Add(e.Id);
                else if (includeEmbeddedWalls && e is Wall w && w.HostWallId == Id) list.Add(e.Id);
            }
            return list;
        }

        private readonly Dictionary<ShellLayerType, IList<Reference>> _sideFaces = new Dictionary<ShellLayerType, IList<Reference>>();
        /// <summary>Model-building helper for HostObjectUtils.GetSideFaces.</summary>
        public void SetSideFaces(ShellLayerType side, IList<Reference> faces) => _sideFaces[side] = faces;
        internal IList<Reference> GetSideFacesStored(ShellLayerType side) => _sideFaces.TryGetValue(side, out var f) ? f : new List<Reference>();
    }

    public partial class HostObjAttributes : ElementType
    {
        private CompoundStructure _structure;
        public CompoundStructure GetCompoundStructure() => _structure?.Copy();
        public void SetCompoundStructure(CompoundStructure structure) => _structure = structure?.Copy();

        protected override Element MemberwiseCloneElement()
        {
            var c = (HostObjAttributes)base.MemberwiseCloneElement();
            c._structure = _structure?.Copy();
            return c;
        }
    }

    public static partial class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) => hostObject.GetSideFacesStored(shellLayerType);
    }

    public partial class Wall : HostObject
    {
        public Wall() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Walls;

        public WallType WallType
        {
            get => Document?.GetElement(GetTypeId()) as WallType ?? _detachedType;
            set { _detachedType = value; if (value != null) ChangeTypeId(value.Id); }
        }
        private WallType _detachedType;

        /// <summary>Thickness: the type's width (Revit reads it from the type).</summary>
        public double Width => WallType?.Width ?? 0;
        public bool Flipped { get; set; }
        public void Flip() => Flipped = !Flipped;
        public bool StructuralUsage { get; set; }
        private CurtainGrid _curtainGrid;
        /// <summary>Curtain grid of a curtain wall (made on first use); null for other walls, as in Revit.</summary>
        public CurtainGrid CurtainGrid
        {
            get => _curtainGrid ?? (WallType?.Kind == WallKind.Curtain ? _curtainGrid = new CurtainGrid(this) : null);
            set => _curtainGrid = value;
        }
        internal ElementId HostWallId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Exterior side direction: Z x curve direction (walls drawn clockwise face out), negated when flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                var c = (Location as LocationCurve)?.Curve;
                if (c == null) return XYZ.BasisY;
                XYZ dir = c.ComputeDerivatives(0.5, true).BasisX.Normalize();
                XYZ o = XYZ.BasisZ.CrossProduct(dir).Normalize();
                return Flipped ? o.Negate() : o;
            }
        }

        /// <summary>
        /// Revit gives the new wall the document's default wall type. This stub takes the first
        /// WallType of kind Basic in element order, or no type when there is none, and fixes the
        /// height at 10 feet.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
        {
            var type = document.Elements.OfType<WallType>().FirstOrDefault(t => t.Kind == WallKind.Basic);
            return Create(document, curve, type?.Id ?? ElementId.InvalidElementId, levelId, 10.0, 0.0, false, structural);
        }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(curve));
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (wallTypeId != ElementId.InvalidElementId && !(document.GetElement(wallTypeId) is WallType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
            var wall = new Wall { Location = new LocationCurve(curve), LevelId = levelId, Flipped = flip, StructuralUsage = structural };
            wall.ChangeTypeId(wallTypeId);
            document.AddElement(wall);
            wall.SetParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, levelId);
            wall.SetParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            wall.SetParameter(BuiltInParameter.WALL_BASE_OFFSET, offset);
            wall.SetParameter(BuiltInParameter.WALL_HEIGHT_TYPE, ElementId.InvalidElementId);
            wall.SetParameter(BuiltInParameter.WALL_TOP_OFFSET, 0.0);
            wall.SetParameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, structural ? 1 : 0);
            wall.SetParameter(BuiltInParameter.WALL_KEY_REF_PARAM, (int)WallLocationLine.WallCenterline);
            wall.SetParameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 1);
            return wall;
        }

        /// <summary>
        /// Revit builds a wall whose shape follows the whole profile. This stub uses only the first
        /// curve as a straight-height wall with the height fixed at 10 feet, so an empty profile
        /// throws an index error here rather than Revit's argument check.
        /// </summary>
        public static Wall Create(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural)
        {
            var wall = Create(document, profile[0], wallTypeId, levelId, 10.0, 0.0, false, structural);
            return wall;
        }
    }

    public partial class WallType : HostObjAttributes
    {
        public WallType() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Walls;
        public WallKind Kind { get; set; } = WallKind.Basic;
        public WallFunction Function { get; set; } = WallFunction.Exterior;
        private double _width;
        /// <summary>Width: the compound structure's total when there is one, else the stored value.</summary>
        public double Width
        {
            get => GetCompoundStructure()?.GetWidth() ?? _width;
            set => _width = value;
        }
        public new WallType Duplicate(string name) => (WallType)base.Duplicate(name);
    }

    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width; Function = function; MaterialId = materialId;
        }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public int LayerId { get; set; }
        internal CompoundStructureLayer Copy() => (CompoundStructureLayer)MemberwiseClone();
    }

    /// <summary>Layers from exterior (index 0) to interior, with the core boundaries.</summary>
    public partial class CompoundStructure
    {
        private List<CompoundStructureLayer> _layers = new List<CompoundStructureLayer>();
        private int _firstCore, _lastCore;
        public CompoundStructure() { }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
        {
            var cs = new CompoundStructure();
            cs.SetLayers(layers);
            return cs;
        }

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment function, double width, ElementId materialId) =>
            CreateSimpleCompoundStructure(new List<CompoundStructureLayer> { new CompoundStructureLayer(width, function, materialId) });

        public IList<CompoundStructureLayer> GetLayers() => _layers.Select(l => l.Copy()).ToList();

        /// <summary>Replaces the layers; the core becomes the structure layers (all layers when none).</summary>
        public void SetLayers(IList<CompoundStructureLayer> layers)
        {
            _layers = layers.Select(l => l.Copy()).ToList();
            for (int i = 0; i < _layers.Count; i++) _layers[i].LayerId = i;
            int first = _layers.FindIndex(l => l.Function == MaterialFunctionAssignment.Structure);
            int last = _layers.FindLastIndex(l => l.Function == MaterialFunctionAssignment.Structure);
            _firstCore = first >= 0 ? first : 0;
            _lastCore = last >= 0 ? last : Math.Max(0, _layers.Count - 1);
        }

        public double GetWidth() => _layers.Sum(l => l.Width);
        public int GetFirstCoreLayerIndex() => _firstCore;
        public int GetLastCoreLayerIndex() => _lastCore;
        public int StructuralMaterialIndex { get; set; } = -1;
        internal CompoundStructure Copy()
        {
            var c = new CompoundStructure { _layers = _layers.Select(l => l.Copy()).ToList(), _firstCore = _firstCore, _lastCore = _lastCore, StructuralMaterialIndex = StructuralMaterialIndex };
            return c;
        }
    }

    public partial class Floor : HostObject
    {
        public Floor() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Floors;
        public IList<CurveLoop> Profile { get; set; } = new List<CurveLoop>();

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var f = new Floor { Profile = profile.ToList(), LevelId = levelId };
            f.ChangeTypeId(floorTypeId);
            document.AddElement(f);
            f.SetParameter(BuiltInParameter.LEVEL_PARAM, levelId);
            f.SetParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0);
            return f;
        }

        /// <summary>
        /// slopeArrow and slope are ignored here, unlike Revit, which uses them to slope the new
        /// floor. The floor always comes out flat, with only the structural flag set.
        /// </summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope)
        {
            var f = Create(document, profile, floorTypeId, levelId);
            f.SetParameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, isStructural ? 1 : 0);
            return f;
        }
    }

    public partial class FloorType : HostObjAttributes
    {
        public FloorType() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Floors;
    }

    public partial class Ceiling : HostObject
    {
        public Ceiling() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Ceilings;
    }

    public partial class CeilingType : HostObjAttributes
    {
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Ceilings;
    }

    public partial class RoofBase : HostObject
    {
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Roofs;
    }

    public partial class RoofType : HostObjAttributes
    {
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Roofs;
    }

    // ---------------- families ----------------

    public partial class Family : Element
    {
        public Family() { }
        public Category FamilyCategory { get; set; }
        public bool IsEditable { get; set; } = true;
        public bool IsInPlace { get; set; }

        /// <summary>Ids of the FamilySymbols whose Family is this one.</summary>
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document?.Elements.OfType<FamilySymbol>().Where(s => s.Family?.Id == Id).Select(s => s.Id) ?? Enumerable.Empty<ElementId>());
    }

    public partial class FamilySymbol : ElementType
    {
        public FamilySymbol() { }
        private Family _family;
        public Family Family { get => _family; set { _family = value; if (value != null) FamilyName = value.Name; } }
        public override Category Category { get => base.Category ?? _family?.FamilyCategory; set => base.Category = value; }
        public bool IsActive { get; set; }
        public void Activate() => IsActive = true;
        public new FamilySymbol Duplicate(string name) => (FamilySymbol)base.Duplicate(name);
    }

    public partial class Instance : Element
    {
        public Transform Transform { get; set; }
        /// <summary>The placement transform: stored, or built from the location point and its rotation.</summary>
        public virtual Transform GetTransform()
        {
            if (Transform != null) return Transform;
            var lp = Location as LocationPoint;
            var t = Autodesk.Revit.DB.Transform.CreateRotation(XYZ.BasisZ, lp?.Rotation ?? 0);
            t.Origin = lp?.Point ?? XYZ.Zero;
            return t;
        }
        public virtual Transform GetTotalTransform() => GetTransform();
    }

    public enum FamilyInstanceReferenceType
    {
        Left = 0, Right = 2, Top = 8,
    }

    public partial class FamilyInstance : Instance
    {
        public FamilyInstance() { }
        private FamilySymbol _symbol;

        public FamilySymbol Symbol
        {
            get => _symbol;
            set { _symbol = value; if (value?.Id != null && value.Id != ElementId.InvalidElementId) ChangeTypeId(value.Id); }
        }

        public override ElementId ChangeTypeId(ElementId typeId)
        {
            base.ChangeTypeId(typeId);
            if (Document?.GetElement(typeId) is FamilySymbol s) _symbol = s;
            return Id;
        }

        public override Category Category { get => base.Category ?? _symbol?.Category; set => base.Category = value; }

        public Element Host { get; set; }
        public StructuralType StructuralType { get; set; } = StructuralType.NonStructural;
        public Autodesk.Revit.DB.Architecture.Room Room { get; set; }
        public Autodesk.Revit.DB.Architecture.Room FromRoom { get; set; }
        public Autodesk.Revit.DB.Architecture.Room ToRoom { get; set; }
        public Element SuperComponent { get; set; }

        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
        public XYZ HandOrientation { get; set; } = XYZ.BasisX;
        public bool FacingFlipped { get; private set; }
        public bool HandFlipped { get; private set; }
        public bool CanFlipFacing { get; set; } = true;
        public bool CanFlipHand { get; set; } = true;

        public bool flipFacing()
        {
            if (!CanFlipFacing) return false;
            FacingFlipped = !FacingFlipped; FacingOrientation = FacingOrientation.Negate(); return true;
        }

        public bool flipHand()
        {
            if (!CanFlipHand) return false;
            HandFlipped = !HandFlipped; HandOrientation = HandOrientation.Negate(); return true;
        }

        private readonly Dictionary<FamilyInstanceReferenceType, List<Reference>> _refs = new Dictionary<FamilyInstanceReferenceType, List<Reference>>();
        /// <summary>Model-building helper: the references GetReferences returns for a type.</summary>
        public void SetReferences(FamilyInstanceReferenceType type, IList<Reference> references) => _refs[type] = references.ToList();
        public IList<Reference> GetReferences(FamilyInstanceReferenceType type) => _refs.TryGetValue(type, out var r) ? r.ToList() : new List<Reference>();

        internal protected override bool DependsOn(ElementId id) => base.DependsOn(id) || Host?.Id == id || SuperComponent?.Id == id;
    }

    public partial class Opening : Element
    {
        public Opening() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_SWallRectOpening;
        public Element Host { get; set; }
        public bool IsRectBoundary { get; set; } = true;
        /// <summary>Two opposite corners for a rectangular opening.</summary>
        public IList<XYZ> BoundaryRect { get; set; } = new List<XYZ>();
        public CurveArray BoundaryCurves { get; set; } = new CurveArray();
        internal protected override bool DependsOn(ElementId id) => base.DependsOn(id) || Host?.Id == id;
    }

    // ---------------- links ----------------

    public partial class RevitLinkType : ElementType
    {
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_RvtLinks;
    }

    public partial class RevitLinkInstance : Instance
    {
        public RevitLinkInstance() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_RvtLinks;
        /// <summary>The linked model (null when unloaded).</summary>
        public Document LinkDocument { get; set; }
        public Document GetLinkDocument() => LinkDocument;
        public override Transform GetTotalTransform() => Transform ?? Autodesk.Revit.DB.Transform.Identity;
        public override Transform GetTransform() => Transform ?? Autodesk.Revit.DB.Transform.Identity;
    }

    // ---------------- annotation ----------------

    public partial class DimensionType : ElementType
    {
        public DimensionType() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Dimensions;
        public DimensionStyleType StyleType { get; set; } = DimensionStyleType.Linear;
    }

    public partial class Dimension : Element
    {
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Dimensions;
        public DimensionShape DimensionShape { get; set; } = DimensionShape.Linear;
        public ReferenceArray References { get; set; } = new ReferenceArray();
        public Curve Curve { get; set; }
        public View View => Document?.GetElement(OwnerViewId) as View;
        public int NumberOfSegments => References.Size > 2 ? References.Size - 1 : 0;
        public XYZ Origin => Curve != null && Curve.IsBound ? Curve.Evaluate(0.5, true) : (Curve as Line)?.Origin;
        /// <summary>Distance between the two outermost references, stored by the creator (null for multi-segment dimensions).</summary>
        public double? Value { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
    }

    public partial class TextNoteType : ElementType
    {
        public TextNoteType() { }
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_TextNotes;
    }

    public partial class TextElement : Element
    {
        public string Text { get; set; } = string.Empty;
        public XYZ Coord { get; set; } = XYZ.Zero;
        public double Width { get; set; }
    }

    public partial class TextNote : TextElement
    {
        protected override BuiltInCategory DefaultCategory => BuiltInCategory.OST_TextNotes;

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            var t = new TextNote { OwnerViewId = viewId, Coord = position, Text = text };
            t.ChangeTypeId(typeId);
            return document.AddElement(t);
        }
    }

    // ---------------- curtain walls (shells; the MCP area adds what it uses) ----------------

}
