// Stand-in for Revit's API (RevitAPI.dll), written here from the add-in's calls: not Revit.
// Utility classes: moves/copies/rotations act on locations, joins are kept in the Document, units convert for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            var e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            if (e.Pinned) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is pinned.");
            Move(e, translation);
        }

        private static void Move(Element e, XYZ translation)
        {
            e.Location?.Move(translation);
            var t = Transform.CreateTranslation(translation);
            if (e.BoundingBox != null) e.BoundingBox = new BoundingBoxXYZ(e.BoundingBox.Min + translation, e.BoundingBox.Max + translation) { Transform = e.BoundingBox.Transform };
            if (e is Instance i && i.Transform != null) i.Transform = t.Multiply(i.Transform);
            if (e is Grid g && g.Curve != null) g.Curve = g.Curve.CreateTransformed(t);
            if (e is Dimension d && d.Curve != null) d.Curve = d.Curve.CreateTransformed(t);
            if (e is TextElement te) te.Coord = te.Coord + translation;
        }

        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            var e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            e.Location?.Rotate(axis, angle);
            if (e is FamilyInstance fi)
            {
                var r = Transform.CreateRotation(axis.Direction, angle);
                fi.FacingOrientation = r.OfVector(fi.FacingOrientation);
                fi.HandOrientation = r.OfVector(fi.HandOrientation);
            }
            if (e is Instance i && i.Transform != null) i.Transform = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).Multiply(i.Transform);
        }

        internal static void CopyOwned(Element owned, ElementId newViewId)
        {
            var c = Clone(owned);
            c.OwnerViewId = newViewId;
            owned.Document.AddElement(c);
        }

        private static Element Clone(Element e)
        {
            var c = (Element)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(e, null);
            c.ResetIdentity();
            if (e.Location is LocationPoint lp) c.Location = new LocationPoint(lp.Point, lp.Rotation);
            else if (e.Location is LocationCurve lc) c.Location = new LocationCurve(lc.Curve);
            if (e.BoundingBox != null) c.BoundingBox = new BoundingBoxXYZ(e.BoundingBox.Min, e.BoundingBox.Max) { Transform = e.BoundingBox.Transform };
            return c;
        }
    }

    /// <summary>Geometry joins kept in the Document as ordered pairs (first element cuts the second).</summary>
    public static partial class JoinGeometryUtils
    {
        private static Tuple<long, long> Find(Document d, Element a, Element b) =>
            d._joins.FirstOrDefault(j => (j.Item1 == a.Id.Value && j.Item2 == b.Id.Value) || (j.Item1 == b.Id.Value && j.Item2 == a.Id.Value));

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            Find(document, firstElement, secondElement) != null;

        /// <summary>
        /// Only self-joins and repeated joins are refused here; Revit also throws when the two
        /// elements cannot be joined, such as when either one has no solid geometry.
        /// </summary>
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (firstElement.Id == secondElement.Id) throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be joined to itself.");
            if (Find(document, firstElement, secondElement) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            document._joins.Add(Tuple.Create(firstElement.Id.Value, secondElement.Id.Value));
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            var j = Find(document, firstElement, secondElement) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            document._joins.Remove(j);
        }

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            var j = Find(document, firstElement, secondElement) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            int i = document._joins.IndexOf(j);
            document._joins[i] = Tuple.Create(j.Item2, j.Item1);
        }

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
        {
            var j = Find(document, firstElement, secondElement) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            return j.Item1 == firstElement.Id.Value;
        }

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            document._joins.Where(j => j.Item1 == element.Id.Value || j.Item2 == element.Id.Value)
                .Select(j => new ElementId(j.Item1 == element.Id.Value ? j.Item2 : j.Item1)).ToList();
    }

    public static partial class WallUtils
    {
        private static LocationCurve Lc(Wall wall) => wall.Location as LocationCurve ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The wall has no location curve.");
        public static void AllowWallJoinAtEnd(Wall wall, int end) => Lc(wall).SetJoinAllowed(end, true);
        public static void DisallowWallJoinAtEnd(Wall wall, int end) => Lc(wall).SetJoinAllowed(end, false);
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => Lc(wall).GetJoinAllowed(end);
    }

    // ---------------- units ----------------

    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() { TypeId = string.Empty; }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
        public string TypeId { get; }
        public bool Empty() => string.IsNullOrEmpty(TypeId);
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static partial class UnitTypeId
    {
        private static ForgeTypeId U(string n) => new ForgeTypeId("autodesk.unit.unit:" + n + "-1.0.1");
        public static ForgeTypeId Feet => U("feet");
        public static ForgeTypeId Millimeters => U("millimeters");
        public static ForgeTypeId SquareFeet => U("squareFeet");
        public static ForgeTypeId SquareMeters => U("squareMeters");
        public static ForgeTypeId CubicFeet => U("cubicFeet");
        public static ForgeTypeId CubicMeters => U("cubicMeters");
        public static ForgeTypeId Degrees => U("degrees");
        public static ForgeTypeId Custom => U("custom");
    }

    public static partial class SpecTypeId
    {
        private static ForgeTypeId S(string n) => new ForgeTypeId("autodesk.spec.aec:" + n + "-2.0.0");
        public static ForgeTypeId Length => S("length");
        public static ForgeTypeId Area => S("area");
        public static ForgeTypeId Volume => S("volume");
        public static ForgeTypeId Angle => S("angle");
        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec:spec.float64-2.0.0");
    }

    /// <summary>Internal units are feet, square feet, cubic feet and radians, as in Revit.</summary>
    public static partial class UnitUtils
    {
        private static readonly Dictionary<string, double> _perInternal = new Dictionary<string, double>
        {
            { "feet", 1.0 }, { "feetFractionalInches", 1.0 }, { "inches", 12.0 }, { "fractionalInches", 12.0 },
            { "millimeters", 304.8 }, { "centimeters", 30.48 }, { "decimeters", 3.048 }, { "meters", 0.3048 }, { "metersCentimeters", 0.3048 },
            { "squareFeet", 1.0 }, { "squareInches", 144.0 }, { "squareMillimeters", 92903.04 }, { "squareCentimeters", 929.0304 }, { "squareMeters", 0.09290304 },
            { "cubicFeet", 1.0 }, { "cubicInches", 1728.0 }, { "cubicMillimeters", 28316846.592 }, { "cubicCentimeters", 28316.846592 },
            { "cubicMeters", 0.028316846592 }, { "liters", 28.316846592 },
            { "radians", 1.0 }, { "degrees", 180.0 / Math.PI }, { "general", 1.0 }, { "percentage", 100.0 }, { "custom", 1.0 }
        };

        /// <summary>
        /// Each conversion here is a plain factor looked up by the unit's name, and any unit
        /// outside the table throws. Revit also converts units that are missing from this table,
        /// such as US survey feet, and it applies offsets for temperatures.
        /// </summary>
        private static double Factor(ForgeTypeId unit)
        {
            string id = unit?.TypeId ?? string.Empty;
            int c = id.IndexOf(':'); int d = id.LastIndexOf('-');
            string key = c >= 0 && d > c ? id.Substring(c + 1, d - c - 1) : id;
            if (_perInternal.TryGetValue(key, out double f)) return f;
            throw new Autodesk.Revit.Exceptions.ArgumentException("Unknown unit: " + id);
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
    }

    public static partial class LabelUtils
    {
        /// <summary>
        /// Revit returns the unit's localized, user-visible name, while this stub capitalises the
        /// first letter of the id key, so squareFeet gives SquareFeet.
        /// </summary>
        public static string GetLabelForUnit(ForgeTypeId unitTypeId)
        {
            string id = unitTypeId?.TypeId ?? string.Empty;
            int c = id.IndexOf(':'); int d = id.LastIndexOf('-');
            string key = c >= 0 && d > c ? id.Substring(c + 1, d - c - 1) : id;
            return key.Length == 0 ? key : char.ToUpperInvariant(key[0]) + key.Substring(1);
        }
    }
}
