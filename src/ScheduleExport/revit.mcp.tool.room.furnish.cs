/*
 * Furnishes one room in a Revit model. It resolves the room, takes a room type from the caller or
 * from keywords in the room name, and builds a placement frame from the room's longest straight
 * boundary line: the line's direction, a perpendicular pointing into the room, and that
 * perpendicular's angle. Each room-type branch reuses that frame, the bounding-box center and the
 * level elevation to place family instances at fixed millimetre offsets converted to feet. All
 * instances are created in one transaction, so a failure in any placement undoes every instance,
 * and each placement is recorded in the result with coordinates converted from feet to meters.
 */
using RalroLix.MCP.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;

namespace ScheduleExport
{
    public static partial class CurtainWallBuilder
    {
        /// <summary>
        /// Room furnishing tool.
        /// Given a room (by ID, name or selection), places furniture appropriate to the room type.
        /// Places furniture at positions computed relative to the room's longest boundary wall.
        /// </summary>
        public static McpRoomFurnishResult FurnishRoom(
            Document doc,
            UIDocument uiDoc,
            long? roomId,
            string roomName,
            string roomType,   // office/meeting/reception/restroom/kitchen
            string style,
            Dictionary<string, string> familyHints)
        {
            // Only a null document stops the method here; uiDoc may be null because the selection
            // fallback reads it through a null-conditional.
            if (doc == null)
                return new McpRoomFurnishResult { Success = false, Message = Resources2.Messages.hpb() };

            // The result starts as failed so that every early return reports failure; only the
            // path after a successful commit sets Success to true.
            var result = new McpRoomFurnishResult { Success = false };

            // Resolve the room to furnish
            Autodesk.Revit.DB.Architecture.Room room = null;
            // A positive id takes precedence, and when one is given the name is never tried. An id
            // that resolves to a non-room element yields null and falls through to the selection
            // and first-room fallbacks. The name match takes the first room whose name contains
            // the text, ignoring case, without checking area.
            if (roomId.HasValue && roomId.Value > 0)
                room = doc.GetElement(ToElementId(roomId.Value)) as Autodesk.Revit.DB.Architecture.Room;
            else if (!string.IsNullOrEmpty(roomName))
                room = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms).Cast<Autodesk.Revit.DB.Architecture.Room>()
                    .FirstOrDefault(r => (r.Name ?? "").ToLower().Contains(roomName.ToLower()));

            // Fallback: use selected room
            if (room == null && uiDoc?.Selection != null)
            {
                // Takes the first selected element that is a Room with positive area, so non-room
                // selections and rooms with zero area are skipped.
                foreach (var id in uiDoc.Selection.GetElementIds())
                {
                    if (doc.GetElement(id) is Autodesk.Revit.DB.Architecture.Room sel && sel.Area > 0) { room = sel; break; }
                }
            }
            // This is the last resort: the first room in the document with positive area. A model
            // with any such room therefore always gets a room, even without an id, name or
            // selection.
            if (room == null)
                room = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                    .Cast<Autodesk.Revit.DB.Architecture.Room>().FirstOrDefault(r => r.Area > 0);

            // Reached only when every lookup above came back empty, for example a model whose
            // rooms all have zero area and no usable id or name.
            if (room == null)
            {
                result.Message = Resources2.Messages.iai();
                return result;
            }

            // The room's id and name are copied into the result before any placement, so a later
            // failure still reports which room was targeted.
            result.RoomId   = Licensing.ElementIdConverter.GetIdValue(room.Id);
            result.RoomName = room.Name;

            // Determine room type from name if not specified
            string rt = roomType?.Trim();
            // Inference runs only when the caller's type is null, empty or whitespace. The keyword
            // groups are checked in order and the first match wins, so a name holding keywords
            // from two groups takes the earlier group. When no keyword matches, Area (square feet)
            // times 0.0929 gives square meters: 300 sq ft gives 27.87 m², above 22, so iau is
            // chosen; 200 sq ft gives 18.58 m², so ian is chosen.
            if (string.IsNullOrEmpty(rt))
            {
                var name = (room.Name ?? Resources2.Messages.fft()).ToLowerInvariant();
                if      (name.Contains(Resources2.Messages.iaj()) || name.Contains(Resources2.Messages.iak()) || name.Contains(Resources2.Messages.ial()) || name.Contains(Resources2.Messages.iam())) rt = Resources2.Messages.ian();
                else if (name.Contains(Resources2.Messages.iao()) || name.Contains(Resources2.Messages.iap()) || name.Contains(Resources2.Messages.iaq()) || name.Contains(Resources2.Messages.iar()) || name.Contains(Resources2.Messages.ias()) || name.Contains(Resources2.Messages.iat())) rt = Resources2.Messages.iau();
                else if (name.Contains(Resources2.Messages.iav()) || name.Contains(Resources2.Messages.iaw()) || name.Contains(Resources2.Messages.iax()) || name.Contains(Resources2.Messages.iay()) || name.Contains(Resources2.Messages.iaz())) rt = Resources2.Messages.iba();
                else if (name.Contains(Resources2.Messages.ibb()) || name.Contains(Resources2.Messages.ibc()) || name.Contains(Resources2.Messages.ibd())) rt = Resources2.Messages.ibe();
                else if (name.Contains(Resources2.Messages.ibf()) || name.Contains(Resources2.Messages.ibg()) || name.Contains(Resources2.Messages.ibh()) || name.Contains(Resources2.Messages.ibi())) rt = Resources2.Messages.ibj();
                else rt = room.Area * 0.0929 > 22 ? Resources2.Messages.iau() : Resources2.Messages.ian();
            }
            // A caller-supplied type that matches none of the branches below still commits,
            // placing nothing, and reports success with a count of zero.
            result.RoomType = rt;

            // Get room center and boundary
            var bb       = room.get_BoundingBox(null);
            // The center is the bounding-box midpoint. The origin is used when no box is returned,
            // and every position's Z is later replaced by the elevation.
            var center   = bb != null ? (bb.Min + bb.Max) * 0.5 : XYZ.Zero;
            // The level comes from four sources in turn: the room's Level, the element behind
            // LevelId, the active view's GenLevel, and the first Level in the model.
            var level    = room.Level ?? (room.LevelId != null && room.LevelId != ElementId.InvalidElementId ? doc.GetElement(room.LevelId) as Level : null)
                           ?? doc.ActiveView?.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
            // The elevation falls back to the bounding box's lowest Z, then to zero, when no level
            // was found.
            var elevation = level?.Elevation ?? bb?.Min.Z ?? 0;

            // Get boundary segments to find best placement walls
            var opts        = new SpatialElementBoundaryOptions();
            // Every boundary loop is scanned, not just the first, so the longest line may come
            // from an inner loop.
            var segments    = room.GetBoundarySegments(opts);
            // longestWall stays null when the boundary has no straight segment. That case sends
            // the frame to the BasisX and center-offset fallbacks below.
            Line    longestWall = null;
            double  longestLen  = 0;
            var     boundaryWallIds = new HashSet<long>();

            if (segments != null)
                foreach (var loop in segments)
                    foreach (var seg in loop)
                    {
                        // The set collects the ids of bounding elements and deduplicates walls
                        // that contribute several segments.
                        if (seg.ElementId != null && seg.ElementId != ElementId.InvalidElementId)
                            boundaryWallIds.Add(Licensing.ElementIdConverter.GetIdValue(seg.ElementId));
                        // Only Line curves compete, so arcs are ignored. The strict comparison
                        // keeps the first of several equally long lines.
                        if (seg.GetCurve() is Line ln && ln.Length > longestLen)
                        {
                            longestLen  = ln.Length;
                            longestWall = ln;
                        }
                    }

            // The direction follows the segment's stored orientation, so its sign is arbitrary.
            // The inward check below corrects for this.
            var longDir  = longestWall != null ? longestWall.Direction.Normalize() : XYZ.BasisX;
            // Swapping and negating the components turns the direction 90 degrees counterclockwise
            // in plan, so (1,0,0) becomes (0,1,0). Dropping Z keeps the frame horizontal.
            var perpDir  = new XYZ(-longDir.Y, longDir.X, 0).Normalize();
            // Without a straight wall, the midpoint is taken 2000 mm (6.562 ft) along negative Y
            // from the center. With longDir as BasisX, perpDir (0,1,0) then already points toward
            // the center and is not flipped.
            var wallMid  = longestWall != null ? (longestWall.GetEndPoint(0) + longestWall.GetEndPoint(1)) * 0.5 : center - XYZ.BasisY * 2000 / 304.8;
            // Direction from wall midpoint toward room interior
            if ((center - wallMid).DotProduct(perpDir) < 0) perpDir = -perpDir;
            // The angle of the inward normal from +X, in radians. For example, perpDir (0,-1,0)
            // gives -π/2, reported as -90.0 degrees.
            double placeAngle = Math.Atan2(perpDir.Y, perpDir.X);

            // One transaction covers every placement, so the RollBack in the catch undoes all
            // instances created before an exception.
            using (var tx = new Transaction(doc, Resources2.Messages.ibk()))
            {
                tx.Start();
                try
                {
                    // Branches compare rt, ignoring case, with the same message values the
                    // inference assigns. A caller-supplied type must equal one of them to place
                    // anything.
                    if (rt.Equals(Resources2.Messages.ian(), StringComparison.OrdinalIgnoreCase))
                    {
                        // ── OFFICE: chair + desks + storage ─────────────────────────────────
                        // Find chair family
                        var chairHint = familyHints?.ContainsKey(Resources2.Messages.ibl()) == true ? familyHints[Resources2.Messages.ibl()] : null;
                        // Only this lookup passes a caller hint, read from familyHints under the
                        // ibl key. A null dictionary yields a null hint because the
                        // null-conditional result is compared with true.
                        var chairSymbol = FindFamilySymbol(doc, BuiltInCategory.OST_Furniture,
                            new[] { Resources2.Messages.iaj(), Resources2.Messages.ibm(), Resources2.Messages.ibn(), Resources2.Messages.ibo(), Resources2.Messages.ibp(), Resources2.Messages.ibq() }, chairHint);

                        // All office placements are nested under the chair, so without a chair
                        // symbol no desk or storage is placed either.
                        if (chairSymbol != null)
                        {
                            // Single seat off the longest wall, facing into the room
                            var chairPos = wallMid + perpDir * 1100 / 304.8;
                            // 1100 mm divided by 304.8 gives 3.609 ft inward from the wall
                            // midpoint. Z is then forced to the level elevation, whatever height
                            // the boundary curve carried.
                            chairPos = new XYZ(chairPos.X, chairPos.Y, elevation);
                            var chairInst = doc.Create.NewFamilyInstance(chairPos, chairSymbol, level, StructuralType.NonStructural);
                            // The vertical axis runs through the insertion point, so the rotation
                            // turns the chair in place without moving it.
                            var axis = Line.CreateBound(chairPos, chairPos + XYZ.BasisZ);
                            ElementTransformUtils.RotateElement(doc, chairInst.Id, axis, placeAngle);
                            // Coordinates are feet times 0.3048, rounded to two decimals, so X =
                            // 10 ft is reported as 3.05 m. Only this entry records Category, Z and
                            // RotationDegrees.
                            result.PlacedItems.Add(new McpPlacedFurnitureItem { ElementId = Licensing.ElementIdConverter.GetIdValue(chairInst.Id), FamilyName = chairSymbol.FamilyName, TypeName = chairSymbol.Name, Category = Resources2.Messages.hpo(), Role = Resources2.Messages.ibl(),
                                X = Math.Round(chairPos.X * FeetToMeters, 2), Y = Math.Round(chairPos.Y * FeetToMeters, 2), Z = Math.Round(chairPos.Z * FeetToMeters, 2),
                                RotationDegrees = Math.Round(placeAngle * 180 / Math.PI, 1) });

                            // Desk family (one on each side of the chair)
                            var deskSym = FindFamilySymbol(doc, BuiltInCategory.OST_Furniture,
                                new[] { Resources2.Messages.ibr(), Resources2.Messages.ibs(), Resources2.Messages.ibt(), Resources2.Messages.ibu(), Resources2.Messages.ibv() }, null);
                            // The desks sit on either side of the chair along the wall direction,
                            // at 100/25.4 ≈ 3.937 ft each way. They inherit the chair's elevation
                            // Z and are not rotated.
                            if (deskSym != null)
                            {
                                var deskLeft  = chairPos - longDir * 100.0 / 25.4;
                                var deskRight = chairPos + longDir * 100.0 / 25.4;
                                var d1 = doc.Create.NewFamilyInstance(deskLeft,  deskSym, level, StructuralType.NonStructural);
                                var d2 = doc.Create.NewFamilyInstance(deskRight, deskSym, level, StructuralType.NonStructural);
                                result.PlacedItems.Add(new McpPlacedFurnitureItem { ElementId = Licensing.ElementIdConverter.GetIdValue(d1.Id), FamilyName = deskSym.FamilyName, TypeName = deskSym.Name, Role = Resources2.Messages.ibw(), X = Math.Round(deskLeft.X * FeetToMeters, 2), Y = Math.Round(deskLeft.Y * FeetToMeters, 2) });
                                result.PlacedItems.Add(new McpPlacedFurnitureItem { ElementId = Licensing.ElementIdConverter.GetIdValue(d2.Id), FamilyName = deskSym.FamilyName, TypeName = deskSym.Name, Role = Resources2.Messages.ibx(), X = Math.Round(deskRight.X * FeetToMeters, 2), Y = Math.Round(deskRight.Y * FeetToMeters, 2) });
                            }

                            // Side table / storage offset from the room center
                            var storageSym = FindFamilySymbol(doc, BuiltInCategory.OST_Furniture,
                                new[] { Resources2.Messages.iby(), Resources2.Messages.ibz(), Resources2.Messages.ica(), Resources2.Messages.icb(), Resources2.Messages.icc() }, null);
                            // Storage is anchored to the room center, not the wall. It sits 1400
                            // mm (4.593 ft) inward and the same distance along the wall, about
                            // 6.496 ft diagonally from the center, with Z reset to the elevation.
                            if (storageSym != null)
                            {
                                var storagePos = center + perpDir * 1400.0 / 304.8 + longDir * 1400.0 / 304.8;
                                storagePos = new XYZ(storagePos.X, storagePos.Y, elevation);
                                var si = doc.Create.NewFamilyInstance(storagePos, storageSym, level, StructuralType.NonStructural);
                                result.PlacedItems.Add(new McpPlacedFurnitureItem { ElementId = Licensing.ElementIdConverter.GetIdValue(si.Id), FamilyName = storageSym.FamilyName, TypeName = storageSym.Name, Role = Resources2.Messages.icd(),
                                    X = Math.Round(storagePos.X * FeetToMeters, 2), Y = Math.Round(storagePos.Y * FeetToMeters, 2) });
                            }
                        }
                    }
                    else if (rt.Equals(Resources2.Messages.iau(), StringComparison.OrdinalIgnoreCase))
                    {
                        // ── MEETING ROOM: table + chair ─────────────────────────────────────
                        var tableSym = FindFamilySymbol(doc, BuiltInCategory.OST_Furniture,
                            new[] { Resources2.Messages.ice(), Resources2.Messages.icf(), Resources2.Messages.icg(), Resources2.Messages.ich(), Resources2.Messages.ici(), Resources2.Messages.icj() }, null);
                        // The table goes 400 mm (1.312 ft) in from the wall midpoint and is turned
                        // by the inward angle.
                        if (tableSym != null)
                        {
                            var tPos = wallMid + perpDir * 400 / 304.8;
                            tPos = new XYZ(tPos.X, tPos.Y, elevation);
                            var ti = doc.Create.NewFamilyInstance(tPos, tableSym, level, StructuralType.NonStructural);
                            var axis = Line.CreateBound(tPos, tPos + XYZ.BasisZ);
                            ElementTransformUtils.RotateElement(doc, ti.Id, axis, placeAngle);
                            result.PlacedItems.Add(new McpPlacedFurnitureItem { ElementId = Licensing.ElementIdConverter.GetIdValue(ti.Id), FamilyName = tableSym.FamilyName, TypeName = tableSym.Name, Role = Resources2.Messages.ick(), X = Math.Round(tPos.X * FeetToMeters, 2), Y = Math.Round(tPos.Y * FeetToMeters, 2) });
                        }

                        // Office chair facing the meeting table
                        var ocSym = FindFamilySymbol(doc, BuiltInCategory.OST_Furniture,
                            new[] { Resources2.Messages.icl(), Resources2.Messages.icm(), Resources2.Messages.icn(), Resources2.Messages.iaq(), Resources2.Messages.ico() }, null);
                        // The chair goes 2800 mm (9.186 ft) in from the wall. It is turned by
                        // placeAngle plus π, the reverse of the table's rotation, so it faces back
                        // toward the long wall.
                        if (ocSym != null)
                        {
                            var cPos = wallMid + perpDir * 2800.0 / 304.8;
                            cPos = new XYZ(cPos.X, cPos.Y, elevation);
                            var ci = doc.Create.NewFamilyInstance(cPos, ocSym, level, StructuralType.NonStructural);
                            var axis = Line.CreateBound(cPos, cPos + XYZ.BasisZ);
                            ElementTransformUtils.RotateElement(doc, ci.Id, axis, placeAngle + Math.PI);
                            result.PlacedItems.Add(new McpPlacedFurnitureItem { ElementId = Licensing.ElementIdConverter.GetIdValue(ci.Id), FamilyName = ocSym.FamilyName, TypeName = ocSym.Name, Role = Resources2.Messages.icp(), X = Math.Round(cPos.X * FeetToMeters, 2), Y = Math.Round(cPos.Y * FeetToMeters, 2) });
                        }

                        // Whiteboard / display screen off the long wall
                        var wbSym = FindFamilySymbol(doc, BuiltInCategory.OST_Furniture,
                            new[] { Resources2.Messages.icq(), Resources2.Messages.icr(), Resources2.Messages.ics(), Resources2.Messages.ict() }, null);
                        // The whiteboard sits 1600 mm (5.249 ft) in, between the table and chair
                        // offsets, and keeps its family's default orientation.
                        if (wbSym != null)
                        {
                            var wbPos = wallMid + perpDir * 1600.0 / 304.8;
                            wbPos = new XYZ(wbPos.X, wbPos.Y, elevation);
                            var wbi = doc.Create.NewFamilyInstance(wbPos, wbSym, level, StructuralType.NonStructural);
                            result.PlacedItems.Add(new McpPlacedFurnitureItem { ElementId = Licensing.ElementIdConverter.GetIdValue(wbi.Id), FamilyName = wbSym.FamilyName, TypeName = wbSym.Name, Role = Resources2.Messages.icu(), X = Math.Round(wbPos.X * FeetToMeters, 2), Y = Math.Round(wbPos.Y * FeetToMeters, 2) });
                        }
                    }
                    else if (rt.Equals(Resources2.Messages.iba(), StringComparison.OrdinalIgnoreCase))
                    {
                        // ── RECEPTION: desk + visitor chair ─────────────────────────────────
                        var deskSym = FindFamilySymbol(doc, BuiltInCategory.OST_Furniture,
                            new[] { Resources2.Messages.iay(), Resources2.Messages.icv(), Resources2.Messages.icw(), Resources2.Messages.iaz() }, null);
                        // The visitor-chair lookup is nested here, so no visitor chair is placed
                        // when no desk symbol is found.
                        if (deskSym != null)
                        {
                            // The desk goes 1300 mm (4.265 ft) in from the wall midpoint and is
                            // turned by the inward angle.
                            var dPos = wallMid + perpDir * 1300.0 / 304.8;
                            dPos = new XYZ(dPos.X, dPos.Y, elevation);
                            var di = doc.Create.NewFamilyInstance(dPos, deskSym, level, StructuralType.NonStructural);
                            var axis = Line.CreateBound(dPos, dPos + XYZ.BasisZ);
                            ElementTransformUtils.RotateElement(doc, di.Id, axis, placeAngle);
                            result.PlacedItems.Add(new McpPlacedFurnitureItem { ElementId = Licensing.ElementIdConverter.GetIdValue(di.Id), FamilyName = deskSym.FamilyName, TypeName = deskSym.Name, Role = Resources2.Messages.icx(), X = Math.Round(dPos.X * FeetToMeters, 2), Y = Math.Round(dPos.Y * FeetToMeters, 2) });

                            var visSym = FindFamilySymbol(doc, BuiltInCategory.OST_Furniture,
                                new[] { Resources2.Messages.icy(), Resources2.Messages.icz(), Resources2.Messages.ida(), Resources2.Messages.idb(), Resources2.Messages.idc() }, null);
                            if (visSym != null)
                            {
                                // The visitor chair goes 600 mm (1.969 ft) in, between the wall
                                // and the desk, with the same rotation as the desk.
                                var vPos = wallMid + perpDir * 600.0 / 304.8;
                                vPos = new XYZ(vPos.X, vPos.Y, elevation);
                                var vi = doc.Create.NewFamilyInstance(vPos, visSym, level, StructuralType.NonStructural);
                                var axis2 = Line.CreateBound(vPos, vPos + XYZ.BasisZ);
                                ElementTransformUtils.RotateElement(doc, vi.Id, axis2, placeAngle);
                                result.PlacedItems.Add(new McpPlacedFurnitureItem { ElementId = Licensing.ElementIdConverter.GetIdValue(vi.Id), FamilyName = visSym.FamilyName, TypeName = visSym.Name, Role = Resources2.Messages.idd(), X = Math.Round(vPos.X * FeetToMeters, 2), Y = Math.Round(vPos.Y * FeetToMeters, 2) });
                            }
                        }
                    }
                    else if (rt.Equals(Resources2.Messages.ibe(), StringComparison.OrdinalIgnoreCase))
                    {
                        // ── RESTROOM: single fixture suggestion ─────────────────────────────
                        var fixSym = FindFamilySymbol(doc, BuiltInCategory.OST_Furniture,
                            new[] { Resources2.Messages.ibb(), Resources2.Messages.ide(), Resources2.Messages.idf(), Resources2.Messages.ibc() }, null);
                        // The single instance goes at the room's plan center at the level
                        // elevation. It ignores the wall frame and is not rotated.
                        if (fixSym != null)
                        {
                            var fPos = new XYZ(center.X, center.Y, elevation);
                            var fi = doc.Create.NewFamilyInstance(fPos, fixSym, level, StructuralType.NonStructural);
                            result.PlacedItems.Add(new McpPlacedFurnitureItem { ElementId = Licensing.ElementIdConverter.GetIdValue(fi.Id), FamilyName = fixSym.FamilyName, TypeName = fixSym.Name, Role = Resources2.Messages.idg(), X = Math.Round(fPos.X * FeetToMeters, 2), Y = Math.Round(fPos.Y * FeetToMeters, 2) });
                        }
                    }
                    else if (rt.Equals(Resources2.Messages.ibj(), StringComparison.OrdinalIgnoreCase))
                    {
                        // ── KITCHENETTE: plumbing fixture family ────────────────────────────
                        var caSym = FindFamilySymbol(doc, BuiltInCategory.OST_PlumbingFixtures,
                            new[] { Resources2.Messages.idh(), Resources2.Messages.ibg(), Resources2.Messages.ibh(), Resources2.Messages.idi() }, null);
                        // Only this branch searches the plumbing-fixture category. The instance
                        // goes 500 mm (1.640 ft) in from the wall midpoint without rotation.
                        if (caSym != null)
                        {
                            var kPos = wallMid + perpDir * 500.0 / 304.8;
                            kPos = new XYZ(kPos.X, kPos.Y, elevation);
                            var ki = doc.Create.NewFamilyInstance(kPos, caSym, level, StructuralType.NonStructural);
                            result.PlacedItems.Add(new McpPlacedFurnitureItem { ElementId = Licensing.ElementIdConverter.GetIdValue(ki.Id), FamilyName = caSym.FamilyName, TypeName = caSym.Name, Role = Resources2.Messages.idj(), X = Math.Round(kPos.X * FeetToMeters, 2), Y = Math.Round(kPos.Y * FeetToMeters, 2) });
                        }
                    }

                    // Success, count and message are set only after the commit returns, so an
                    // exception from the commit also lands in the catch.
                    tx.Commit();
                    result.Success       = true;
                    // The count equals the recorded entries. It is zero when no symbol matched or
                    // no branch applied.
                    result.FurnitureCount = result.PlacedItems.Count;
                    // The summary message joins the message fragments with the room name, the
                    // chosen type and the count.
                    result.Message       = $"{Resources2.Messages.idk()}{result.RoomName}{Resources2.Messages.fzj()}{rt}{Resources2.Messages.idl()}{result.FurnitureCount}{Resources2.Messages.idm()}";
                }
                catch (Exception ex)
                {
                     // Any exception from symbol lookup, creation or rotation undoes the whole
                     // transaction. The message becomes the idn prefix followed by the exception
                     // text.
                     tx.RollBack();
                     result.Success = false;
                     result.Message = $"{Resources2.Messages.idn()}{ex.Message}";
                }
            }

            // Both the committed and the rolled-back paths return the same result object.
            return result;
        }
    }
}
