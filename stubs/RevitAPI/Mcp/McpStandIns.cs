// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// What the MCP tools call beyond the core: tags, default types, material quantities, plan topology
// and schedules placed on sheets. Quantities and closed wall circuits are what only Revit computes:
// here they are what whoever built the model stored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public enum TagOrientation { Horizontal = 0, Vertical = 1 }

    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }

    public enum ElementTypeGroup { WallType, TextNoteType = 4 }

    /// <summary>A tag of one element, owned by a view.</summary>
    public partial class IndependentTag : Element
    {
        public IndependentTag() { }
        public ElementId TaggedLocalElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ TagHeadPosition { get; set; }
        public bool HasLeader { get; set; }
        public TagOrientation TagOrientation { get; set; }

        public static IndependentTag Create(Document document, ElementId tagSymbolId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            if (!(document.GetElement(tagSymbolId) is FamilySymbol symbol))
                throw new Autodesk.Revit.Exceptions.ArgumentException("tagSymbolId is not a tag type.");
            return Place(document, symbol, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        /// <summary>By category: the first loaded tag type of the tagged element's category (OST_Doors → OST_DoorTags).</summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var tagged = document.GetElement(referenceToTag)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not an element of the document.");
            string wanted = tagMode == TagMode.TM_ADDBY_MULTICATEGORY ? "OST_MultiCategoryTags"
                : tagMode == TagMode.TM_ADDBY_MATERIAL ? "OST_MaterialTags"
                : tagged.Category == null ? null
                : ((BuiltInCategory)tagged.Category.Id.Value).ToString().TrimEnd('s') + "Tags";
            var symbol = document.Elements.OfType<FamilySymbol>()
                .FirstOrDefault(s => s.Category != null && ((BuiltInCategory)s.Category.Id.Value).ToString() == wanted)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No tag type is loaded for this category.");
            return Place(document, symbol, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        private static IndependentTag Place(Document document, FamilySymbol symbol, ElementId viewId, Reference reference,
            bool addLeader, TagOrientation orientation, XYZ pnt)
        {
            var tag = new IndependentTag
            {
                OwnerViewId = viewId, TaggedLocalElementId = reference.ElementId,
                TagHeadPosition = pnt, HasLeader = addLeader, TagOrientation = orientation
            };
            tag.Category = symbol.Category;
            tag.ChangeTypeId(symbol.Id);
            return document.AddElement(tag);
        }

        internal protected override bool DependsOn(ElementId id) => base.DependsOn(id) || TaggedLocalElementId == id;
    }

    /// <summary>A schedule placed on a sheet.</summary>
    public partial class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
        public XYZ Point { get; set; }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewSheetId is not a sheet.");
            if (!(document.GetElement(scheduleId) is ViewSchedule)) throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule.");
            return document.AddElement(new ScheduleSheetInstance { OwnerViewId = viewSheetId, ScheduleId = scheduleId, Point = origin });
        }

        internal protected override bool DependsOn(ElementId id) => base.DependsOn(id) || ScheduleId == id;
    }

    public partial class Document
    {
        private readonly Dictionary<ElementTypeGroup, ElementId> _defaultTypes = new Dictionary<ElementTypeGroup, ElementId>();
        private readonly List<PlanCircuit> _circuits = new List<PlanCircuit>();

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
            _defaultTypes.TryGetValue(defaultTypeId, out var id) && GetElement(id) != null ? id : ElementId.InvalidElementId;

        /// <summary>Model-building helper: one closed wall circuit on a level, as Revit's plan topology would find it.</summary>
        public PlanCircuit AddPlanCircuit(Level level, IList<Curve> boundary, double area)
        {
            var c = new PlanCircuit(this, level.Id, boundary, area);
            _circuits.Add(c);
            return c;
        }

        public PlanTopology get_PlanTopology(Level level, Phase phase) =>
            new PlanTopology(level, phase, _circuits.Where(c => c.LevelId == level?.Id));
    }

    public partial class PlanTopology
    {
        internal PlanTopology(Level level, Phase phase, IEnumerable<PlanCircuit> circuits)
        {
            Level = level; Phase = phase; Circuits = new PlanCircuitSet(circuits);
        }
        public Level Level { get; }
        public Phase Phase { get; }
        public PlanCircuitSet Circuits { get; }
    }

    public partial class PlanCircuitSet : IEnumerable
    {
        private readonly List<PlanCircuit> _items;
        internal PlanCircuitSet(IEnumerable<PlanCircuit> items) { _items = items.ToList(); }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>A closed loop of walls on a level; a room is located in it once one is placed there.</summary>
    public partial class PlanCircuit
    {
        private readonly Document _document;
        internal PlanCircuit(Document document, ElementId levelId, IList<Curve> boundary, double area)
        {
            _document = document; LevelId = levelId; Boundary = boundary; Area = area;
        }
        public ElementId LevelId { get; }
        public IList<Curve> Boundary { get; }
        public double Area { get; }
        internal Room Room { get; set; }

        /// <summary>True when a room of this level stands inside the loop.</summary>
        public bool IsRoomLocated =>
            (Room != null && Room.IsValidObject) ||
            _document.Elements.OfType<Room>().Any(r => r.LevelId == LevelId && r.Location is LocationPoint lp && Contains(lp.Point));

        internal XYZ Centroid()
        {
            var pts = Boundary.Select(c => c.GetEndPoint(0)).ToList();
            return new XYZ(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
        }

        private bool Contains(XYZ p)
        {
            var pts = Boundary.Select(c => c.GetEndPoint(0)).ToList();
            bool inside = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                if ((pts[i].Y > p.Y) != (pts[j].Y > p.Y) && p.X < (pts[j].X - pts[i].X) * (p.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                    inside = !inside;
            return inside;
        }
    }

    public partial class Element
    {
        private readonly Dictionary<long, (double Area, double Volume)> _materialQuantities = new Dictionary<long, (double, double)>();

        /// <summary>Model-building helper: the area (ft²) and volume (ft³) of one material in this element.</summary>
        public void SetMaterialQuantity(ElementId materialId, double area, double volume) => _materialQuantities[materialId.Value] = (area, volume);

        /// <summary>The materials given quantities through SetMaterialQuantity.</summary>
        public ICollection<ElementId> GetQuantifiedMaterialIds() => _materialQuantities.Keys.Select(k => new ElementId(k)).ToList();

        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) =>
            _materialQuantities.TryGetValue(materialId.Value, out var q) ? q.Area : 0;

        public double GetMaterialVolume(ElementId materialId) =>
            _materialQuantities.TryGetValue(materialId.Value, out var q) ? q.Volume : 0;
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>Places a room in a plan circuit (an existing unplaced room, or a new one when null).</summary>
        public Room NewRoom(Room room, Autodesk.Revit.DB.PlanCircuit circuit)
        {
            var level = _document.GetElement(circuit.LevelId) as Level;
            var c = circuit.Centroid();
            if (room == null)
            {
                int n = _document.Elements.OfType<Room>().Count() + 1;
                room = _document.AddElement(new Room { LevelId = circuit.LevelId });
                room.Number = n.ToString();
                room.Name = "Room";
            }
            room.Location = new LocationPoint(new XYZ(c.X, c.Y, level?.Elevation ?? 0));
            room.Area = circuit.Area;
            room.SetBoundary(new[] { circuit.Boundary });
            circuit.Room = room;
            return room;
        }
    }
}
