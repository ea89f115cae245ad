/*
 * Places one lintel beam over an opening. The beam runs along the host wall on its centreline,
 * centred on the opening, one bearing length past each side, with its top at the opening head
 * plus the vertical offset (or at the custom height above the level plus the offset).
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalroLix.Lintels.Models;

namespace App.FamilyAnalysis
{
    public static class LintelPlacer
    {
        /// <summary>
        /// Returns the new framing instance, or null when there is no framing type to place (no
        /// symbol given and none in the model). Runs inside the caller's transaction.
        /// </summary>
        public static FamilyInstance PlaceLintel(Document doc, OpeningInfo info, FamilySymbol symbol, LintelSettingsModel settings, out double computedLengthFeet)
        {
            computedLengthFeet = 0;
            if (doc == null || info == null || !info.IsValid || settings == null) return null;

            symbol ??= new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .FirstOrDefault();
            if (symbol == null) return null;
            if (!symbol.IsActive) symbol.Activate();

            double bearingFeet = settings.ToFeet(settings.BearingLengthMm);
            computedLengthFeet = info.OpeningWidthFeet + 2.0 * bearingFeet;

            double topElevation = info.HeadElevationFeet + settings.ToFeet(settings.VerticalOffsetMm);
            if (settings.Placement == LintelPlacementOption.CustomHeight)
            {
                topElevation = (info.Level?.Elevation ?? 0.0) + settings.ToFeet(settings.CustomHeightMm) + settings.ToFeet(settings.VerticalOffsetMm);
            }

            XYZ direction = new XYZ(info.WallDirection.X, info.WallDirection.Y, 0).Normalize();
            XYZ center = new XYZ(info.OpeningCenter.X, info.OpeningCenter.Y, topElevation);

            // The opening centre may sit on a wall face (native openings); move it onto the wall's
            // location line so the beam lies in the middle of the wall thickness.
            if (info.HostWall?.Location is LocationCurve lc && lc.Curve != null)
            {
                XYZ onLine = lc.Curve.GetEndPoint(0);
                XYZ normal = new XYZ(-direction.Y, direction.X, 0);
                double across = (center - new XYZ(onLine.X, onLine.Y, topElevation)).DotProduct(normal);
                center -= normal * across;
            }

            XYZ half = direction * (computedLengthFeet / 2.0);
            Line beamLine = Line.CreateBound(center - half, center + half);
            return doc.Create.NewFamilyInstance(beamLine, symbol, info.Level, StructuralType.Beam);
        }
    }
}
