/*
 * Turns a door, window or wall-opening element into an OpeningInfo record holding its host wall,
 * the wall's direction and normal, the level, the opening centre, its width along the wall and its
 * head (top) elevation, all in Revit internal feet. CreateOpeningInfo resolves the host,
 * orientation and level itself. For a native Opening it first tries AnalyzeNativeOpeningGeometry.
 * If that fails, or the element is a family instance, it uses GetWidthAlongWall and
 * GetHeadElevation, which each try parameters, then the bounding box, then a fixed default. Errors
 * during analysis are caught and reported as IsValid false with a StatusMessage rather than
 * propagated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Licensing;
using Resources2;
using RalroLix.Lintels.Models;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Analisis geometrie pro nadrazeni nad otvory ve stenach.
    /// Resi otvory ve stenach, okenni a dverni rodiny, ruzne outliny a orientace.
    /// </summary>
    public static class OpeningInfoBuilder
    {
        /// <summary>
        /// Analyzuje otvor ve stene a vraci informace potrebne pro umisteni nadrazi.
        /// </summary>
        public static OpeningInfo CreateOpeningInfo(Document doc, Element openingElement)
        {
            // The record is built before any check so that every return path carries the element
            // and its id. IsValid starts false and is set true only after a width above the
            // threshold has been measured. Category becomes INVALID when the element or its
            // category id is missing.
            var info = new OpeningInfo
            {
                OpeningElement = openingElement,
                OpeningId = openingElement?.Id ?? ElementId.InvalidElementId,
                Category = openingElement?.Category?.Id != null ? (BuiltInCategory)ElementIdConverter.GetValue(openingElement.Category.Id) : BuiltInCategory.INVALID,
                IsValid = false
            };

            // IsValidObject is false for elements deleted from the document, so such elements and
            // null ones both end here with the not-found message.
            if (openingElement == null || !openingElement.IsValidObject)
            {
                info.StatusMessage = Messages.LintelOpeningNotFound();
                return info;
            }

            try
            {
                // Only FamilyInstance and Opening hosts are read. Any other element type, or a
                // host that is not a Wall (the `as` cast yields null), leaves hostWall null and
                // returns with the host-wall message.
                Wall? hostWall = null;

                // Nacteni hostitelske steny
                if (openingElement is FamilyInstance fi)
                {
                    hostWall = fi.Host as Wall;
                }
                else if (openingElement is Opening opening)
                {
                    hostWall = opening.Host as Wall;
                }

                if (hostWall == null || !hostWall.IsValidObject)
                {
                    info.StatusMessage = Messages.LintelHostWallNotFound();
                    return info;
                }

                info.HostWall = hostWall;
                info.HostWallId = hostWall.Id;
                // Wall.Width is the wall thickness in feet.
                info.WallThicknessFeet = hostWall.Width;

                // Orientace steny
                LocationCurve? wallLocation = hostWall.Location as LocationCurve;
                // BasisX stays as the direction when the wall has no location curve or its end
                // points are under 0.001 ft apart. Otherwise the direction is the normalized chord
                // from start to end, e.g. ends (0,0,0) and (10,0,0) give (1,0,0). For an arc wall
                // this is the chord, not the tangent at the opening.
                XYZ wallDirection = XYZ.BasisX;

                if (wallLocation != null && wallLocation.Curve != null)
                {
                    Curve curve = wallLocation.Curve;
                    XYZ? p0 = curve.GetEndPoint(0);
                    XYZ? p1 = curve.GetEndPoint(1);

                    if (p0 != null && p1 != null && (p1 - p0).GetLength() > 0.001)
                    {
                        wallDirection = (p1 - p0).Normalize();
                    }
                }

                // Wall.Orientation is preferred. Otherwise the normal is the direction turned 90
                // degrees counterclockwise in plan: direction (1,0,0) gives (0,1,0), and (0,1,0)
                // gives (-1,0,0). The catch applies the same rule if reading Orientation throws.
                XYZ wallNormal = XYZ.BasisY;
                try
                {
                    if (hostWall.Orientation != null)
                    {
                        wallNormal = hostWall.Orientation.Normalize();
                    }
                    else
                    {
                        wallNormal = new XYZ(-wallDirection.Y, wallDirection.X, 0).Normalize();
                    }
                }
                catch
                {
                    wallNormal = new XYZ(-wallDirection.Y, wallDirection.X, 0).Normalize();
                }

                info.WallDirection = wallDirection;
                info.WallNormal = wallNormal;

                // Nacteni patra (pokud neni uvedeno v otvoru, zkusit ze steny)
                Level? baseLevel = null;
                // The opening's own level is tried first, then the wall's. Any exception leaves
                // the level null, which GetHeadElevation treats as elevation 0.
                try
                {
                    if (openingElement.LevelId != null && openingElement.LevelId != ElementId.InvalidElementId)
                    {
                        baseLevel = doc.GetElement(openingElement.LevelId) as Level;
                    }

                    if (baseLevel == null && hostWall.LevelId != null && hostWall.LevelId != ElementId.InvalidElementId)
                    {
                        baseLevel = doc.GetElement(hostWall.LevelId) as Level;
                    }
                }
                catch { }

                info.Level = baseLevel;

                // Analyze Geometry depends on Opening vs FamilyInstance
                if (openingElement is Opening openCut)
                {
                    // A native opening whose boundary geometry yields a usable width returns here
                    // straight away. When the analysis returns false, the code falls through to
                    // the generic location and bounding-box path below.
                    if (AnalyzeNativeOpeningGeometry(openCut, wallDirection, out XYZ center, out double nativeWidth, out double headElev))
                    {
                        info.OpeningCenter = center;
                        info.OpeningWidthFeet = nativeWidth;
                        info.HeadElevationFeet = headElev;
                        info.IsValid = nativeWidth > 0.001;
                        return info;
                    }
                }

                // A location point is preferred as the centre. The bounding-box centre is used
                // only when there is no location point or the point is exactly the origin, so an
                // element placed at the origin also gets the box centre.
                XYZ openingCenter = XYZ.Zero;

                // Get location point or bounding box center
                if (openingElement.Location is LocationPoint lp && lp.Point != null)
                {
                    openingCenter = lp.Point;
                }

                BoundingBoxXYZ? bBox = null;
                try
                {
                    // Passing null asks for the model bounding box rather than a view-specific
                    // one. The box is shared by the width and head steps below.
                    bBox = openingElement.get_BoundingBox(null);
                }
                catch { }

                if (bBox != null && bBox.Min != null && bBox.Max != null)
                {
                    XYZ bCenter = (bBox.Min + bBox.Max) * 0.5;
                    if (openingCenter.IsZeroLength())
                    {
                        openingCenter = bCenter;
                    }
                }

                info.OpeningCenter = openingCenter;

                // Width calculation
                double width = GetWidthAlongWall(openingElement, bBox, wallDirection);
                info.OpeningWidthFeet = width;

                // Height/Elevation calculation top
                double elev = GetHeadElevation(openingElement, bBox, baseLevel, openingCenter);
                info.HeadElevationFeet = elev;

                // 0.001 ft is the same validity threshold as in the native-opening branch.
                info.IsValid = width > 0.001;
                if (!info.IsValid)
                {
                    info.StatusMessage = Messages.LintelWidthMeasurementFailed();
                }
            }
            catch (Exception ex)
            {
                info.IsValid = false;
                // The localized prefix is followed directly by the exception text.
                info.StatusMessage = Messages.LintelAnalysisError() + ex.Message;
            }

            return info;
        }

        /// <summary>
        /// Tries three sources in order: the rectangular boundary, the end points of the boundary
        /// curves, then the opening's bounding box. A source is accepted only when its width
        /// exceeds 0.05 ft; otherwise the next one is tried. Outputs may hold partial values after
        /// a false return, and the caller reads them only on true.
        /// </summary>
        private static bool AnalyzeNativeOpeningGeometry(Opening opening, XYZ wallDirection, out XYZ center, out double width, out double headElevation)
        {
            center = XYZ.Zero;
            width = 0;
            headElevation = 0;

            if (opening == null || !opening.IsValidObject)
                return false;

            try
            {
                if (opening.IsRectBoundary && opening.BoundaryRect != null && opening.BoundaryRect.Count >= 2)
                {
                    // BoundaryRect holds two opposite corners. The centre is their midpoint, the
                    // head is the higher Z, and the width is the diagonal projected on the wall
                    // direction. For example, corners (2,0,1) and (5,0,8) with direction (1,0,0)
                    // give width 3, head 8 and centre (3.5,0,4.5).
                    XYZ? p1 = opening.BoundaryRect[0];
                    XYZ? p2 = opening.BoundaryRect[1];

                    if (p1 != null && p2 != null)
                    {
                        center = (p1 + p2) * 0.5;
                        headElevation = System.Math.Max(p1.Z, p2.Z);
                        width = System.Math.Abs((p2 - p1).DotProduct(wallDirection));
                        
                        // When the projection is under 0.01 ft, the plan distance between the
                        // corners is used instead. For example, corners (0,2,1) and (0,5,8) with
                        // direction (1,0,0) project to 0, and the fallback gives 3.
                        if (width < 0.01)
                        {
                            double dx = p2.X - p1.X;
                            double dy = p2.Y - p1.Y;
                            width = System.Math.Sqrt(dx * dx + dy * dy);
                        }

                        if (width > 0.05)
                            return true;
                    }
                }
            }
            catch { }

            try
            {
                if (opening.BoundaryCurves != null && opening.BoundaryCurves.Size > 0)
                {
                    // Each curve adds both of its end points. In a closed loop every corner is
                    // therefore counted twice, and the average still equals the mean of the
                    // corners.
                    List<XYZ> allPoints = new List<XYZ>();
                    double maxZ = double.MinValue;
                    XYZ weightedCenter = XYZ.Zero;

                    for (int i = 0; i < opening.BoundaryCurves.Size; i++)
                    {
                        Curve curve = opening.BoundaryCurves[i];
                        if (curve == null)
                            continue;

                        XYZ? p1 = curve.GetEndPoint(0);
                        XYZ? p2 = curve.GetEndPoint(1);

                        if (p1 != null)
                        {
                            allPoints.Add(p1);
                            weightedCenter += p1;
                            if (p1.Z > maxZ) maxZ = p1.Z;
                        }
                        if (p2 != null)
                        {
                            allPoints.Add(p2);
                            weightedCenter += p2;
                            if (p2.Z > maxZ) maxZ = p2.Z;
                        }
                    }

                    if (allPoints.Count > 0)
                    {
                        center = weightedCenter * (1.0 / allPoints.Count);
                        headElevation = maxZ;

                        // Width calculation along wall direction
                        double minProj = allPoints.Min(p => p.DotProduct(wallDirection));
                        double maxProj = allPoints.Max(p => p.DotProduct(wallDirection));
                        width = System.Math.Abs(maxProj - minProj);

                        if (width > 0.05)
                            return true;
                    }
                }
            }
            catch { }

            // Last fallback: bounding box of the opening
            try
            {
                // The box is axis-aligned, so for a diagonal wall the projection mixes both plan
                // extents. A box of size (3,3,7) with direction (0.707,0.707,0) gives about 4.24
                // ft.
                BoundingBoxXYZ? bb = opening.get_BoundingBox(null);
                if (bb != null && bb.Min != null && bb.Max != null)
                {
                    center = (bb.Min + bb.Max) * 0.5;
                    headElevation = bb.Max.Z;
                    XYZ size = bb.Max - bb.Min;
                    width = System.Math.Abs(size.DotProduct(wallDirection));
                    
                    if (width > 0.05)
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Zjisti efektivni sirku instance ve smeru steny.
        /// </summary>
        private static double GetWidthAlongWall(Element element, BoundingBoxXYZ? bbox, XYZ wallDirection)
        {
            // 1. Zkusit dedikovane parametry rodiny (pro FamilyInstance)
            if (element is FamilyInstance fi)
            {
                // The ?? chain picks the first parameter that exists, not the first with a value.
                // If GENERIC_WIDTH exists but is empty or at most 0.01 ft, the later instance
                // parameters are not tried and control moves to the type parameters.
                try
                {
                    Parameter? p = fi.get_Parameter(BuiltInParameter.GENERIC_WIDTH) ??
                                   fi.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM) ??
                                   fi.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ??
                                   fi.get_Parameter(BuiltInParameter.DOOR_WIDTH);

                    if (p != null && p.HasValue)
                    {
                        double width = p.AsDouble();
                        if (width > 0.01) // Platne parametry v ft
                        {
                            return width;
                        }
                    }

                    // Zkusit parametry typu (rodiny)
                    if (fi.Symbol != null)
                    {
                        // The type lookup follows the same first-existing rule, and its list does
                        // not include FAMILY_WIDTH_PARAM.
                        Parameter? sp = fi.Symbol.get_Parameter(BuiltInParameter.GENERIC_WIDTH) ??
                                        fi.Symbol.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ??
                                        fi.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH);

                        if (sp != null && sp.HasValue)
                        {
                            double w = sp.AsDouble();
                            if (w > 0.01)
                            {
                                return w;
                            }
                        }
                    }
                }
                catch { }
            }

            // 2. Boundbox z projekce na smer steny
            try
            {
                // The box extent along the wall is accepted only above 0.1 ft. Otherwise the fixed
                // 3.0 ft default (about 914 mm) is returned.
                if (bbox != null && bbox.Min != null && bbox.Max != null)
                {
                    XYZ size = bbox.Max - bbox.Min;
                    double proj = System.Math.Abs(size.DotProduct(wallDirection));
                    if (proj > 0.1)
                    {
                        return proj;
                    }
                }
            }
            catch { }

            // 3. Defaultni bezpecna sirka (cca 900 mm)
            return 3.0;
        }

        /// <summary>
        /// Zjisti vysku horni hrany otvoru (Z-elevation).
        /// </summary>
        private static double GetHeadElevation(Element element, BoundingBoxXYZ? bbox, Level? level, XYZ center)
        {
            // For a native opening the box top is returned directly. Without a box, control skips
            // the family steps, fails the box step as well, and ends at the centre-based fallback.
            if (element is Opening)
            {
                if (bbox != null && bbox.Max != null)
                {
                    return bbox.Max.Z;
                }
            }

            // 1. Zkusit parametry vysky z rodiny
            if (element is FamilyInstance fi)
            {
                // Height parameters are relative to the level. With no level, they are taken as
                // absolute heights above 0.
                double levelElev = level != null ? level.Elevation : 0;

                // a) Head Height
                try
                {
                    // Head height is used first: a level at 10 ft with a head height of 7 ft gives
                    // 17 ft.
                    Parameter? shp = fi.get_Parameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM);
                    if (shp != null && shp.HasValue)
                    {
                        double head = shp.AsDouble();
                        if (head > 0.01)
                        {
                            return levelElev + head;
                        }
                    }
                }
                catch { }

                // b) Height + Sill Height
                try
                {
                    // The type is searched only when none of the three instance height parameters
                    // exist. Sill height is read from the instance only and counts as 0 when
                    // missing. For example, level 10, sill 3 and height 4 give 17.
                    Parameter? hhp = fi.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM) ??
                                     fi.get_Parameter(BuiltInParameter.WINDOW_HEIGHT) ??
                                     fi.get_Parameter(BuiltInParameter.DOOR_HEIGHT);
                         
                    if (hhp == null && fi.Symbol != null)
                    {
                        hhp = fi.Symbol.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM) ??
                              fi.Symbol.get_Parameter(BuiltInParameter.WINDOW_HEIGHT) ??
                              fi.Symbol.get_Parameter(BuiltInParameter.DOOR_HEIGHT);
                    }

                    Parameter? ofp = fi.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);

                    if (hhp != null && hhp.HasValue)
                    {
                        double height = hhp.AsDouble();
                        double offset = ofp != null && ofp.HasValue ? ofp.AsDouble() : 0;
                        if (height > 0.01)
                        {
                            return levelElev + offset + height;
                        }
                    }
                }
                catch { }
            }

            // 2. Boundbox exact Top
            try
            {
                // The box top is used only for a box taller than 0.1 ft, so flat boxes fall to the
                // centre-based default.
                if (bbox != null && bbox.Min != null && bbox.Max != null)
                {
                    if (System.Math.Abs(bbox.Max.Z - bbox.Min.Z) > 0.1)
                    {
                        return bbox.Max.Z;
                    }
                }
            }
            catch { }

            // 3. Fallback 3.0 ft nad stredem otvoru
            if (center == null)
            {
                return 3.0;
            }

            // The last resort places the head 3.0 ft above the opening centre.
            return center.Z + 3.0;
        }
    }
}
