/*
 * Places rooms on a Revit level by first settling on a level and a phase, then asking the plan
 * topology for closed wall circuits. It creates a named and numbered room in each circuit that has
 * no room yet, all inside one transaction. CreateRoomsOnLevel returns an anonymous object holding
 * a success flag, the level name and the created rooms with their areas. When no document, level
 * or phase can be found, it returns an error object instead. GetElementLocation is separate and
 * reduces any element to a single point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Licensing;
using RalroLix.MCP;

namespace ScheduleExport
{
    public static partial class CurtainWallBuilder
    {
        // --- MCP 辅助方法：底层编辑 API ---
        /// <summary>
        /// 在标高上为所有尚未放置房间的闭合墙体环路自动创建房间
        /// </summary>
        public static object CreateRoomsOnLevel(Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uiDoc, long? levelId = null, string targetRoomName = "Room", int startingNumber = 101)
        {
            if (doc == null) return new { success = false, error = "No active document" };

            // 1. 获取目标标高
            Autodesk.Revit.DB.Level targetLevel = null;
            // If the id is zero or less, or does not resolve to a Level, the search falls through
            // to the active view's level and then to the lowest level by elevation.
            if (levelId.HasValue && levelId.Value > 0)
            {
                targetLevel = doc.GetElement(new Autodesk.Revit.DB.ElementId(levelId.Value)) as Autodesk.Revit.DB.Level;
            }
            
            if (targetLevel == null)
            {
                targetLevel = uiDoc?.ActiveView?.GenLevel;
            }
            if (targetLevel == null)
            {
                // 默认使用最低的标高
                targetLevel = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                                .OfClass(typeof(Autodesk.Revit.DB.Level))
                                .Cast<Autodesk.Revit.DB.Level>()
                                .OrderBy(l => l.Elevation)
                                .FirstOrDefault();
            }
            if (targetLevel == null) return new { success = false, error = "No level found to place room" };

            // 2. 获取用于平面拓扑的阶段 (Phase)
            Autodesk.Revit.DB.Phase targetPhase = null;
            // The view's phase decides which walls the topology sees. Without one, the last phase
            // the collector returns is used.
            var phaseParam = uiDoc?.ActiveView?.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.VIEW_PHASE);
            if (phaseParam != null && phaseParam.AsElementId() != Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                targetPhase = doc.GetElement(phaseParam.AsElementId()) as Autodesk.Revit.DB.Phase;
            }
            if (targetPhase == null)
            {
                targetPhase = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                                .OfClass(typeof(Autodesk.Revit.DB.Phase))
                                .Cast<Autodesk.Revit.DB.Phase>()
                                .LastOrDefault();
            }
            if (targetPhase == null) return new { success = false, error = "No phase found" };

            // 3. 执行墙体闭合环探测与房间创建
            var createdRooms = new System.Collections.Generic.List<object>();
            var failures = new System.Collections.Generic.List<string>();
            // Creating rooms modifies the model, so everything from the topology query to the
            // commit has to run inside this transaction.
            using (var trans = new Autodesk.Revit.DB.Transaction(doc, "RalroLix: Auto-Create Room"))
            {
                trans.Start();

                // Revit 平面拓扑会自动分析墙体形成的闭合环
                var topo = doc.get_PlanTopology(targetLevel, targetPhase);
                // Circuits are the closed wall loops that Revit derives for this level and phase.
                if (topo != null && topo.Circuits != null)
                {
                    int roomNum = startingNumber;
                    foreach (Autodesk.Revit.DB.PlanCircuit circuit in topo.Circuits)
                    {
                        // Circuits that already hold a room are skipped, so calling this again
                        // only fills loops that are still empty.
                        if (!circuit.IsRoomLocated)
                        {
                            try
                            {
                                // No existing room is passed, so a new room is created to fill the
                                // circuit.
                                var room = doc.Create.NewRoom(null, circuit);
                                if (room != null)
                                {
                                    // 设置名称和编号
                                    string finalName = string.IsNullOrWhiteSpace(targetRoomName) ? "Room" : targetRoomName.Trim();
                                    string finalNumber = roomNum.ToString();

                                    var nameParam = room.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ROOM_NAME);
                                    // A parameter that is missing or read-only is left unchanged
                                    // and raises no error.
                                    if (nameParam != null && !nameParam.IsReadOnly) nameParam.Set(finalName);

                                    var numParam = room.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ROOM_NUMBER);
                                    if (numParam != null && !numParam.IsReadOnly) numParam.Set(finalNumber);

                                    // Area comes in square feet, and 0.09290304 converts it to
                                    // square metres. For example, 100 sq ft becomes 9.290304 and
                                    // is reported as 9.29.
                                    doc.Regenerate();
                                    double areaM2 = room.Area * 0.09290304;
                                    createdRooms.Add(new
                                    {
                                        id = ElementIdConverter.ToInt64(room.Id),
                                        name = finalName,
                                        number = finalNumber,
                                        level = targetLevel.Name,
                                        area_sqm = Math.Round(areaM2, 2)
                                    });

                                    // The number only advances after a room is created. With
                                    // startingNumber 101, three rooms get 101, 102 and 103, even
                                    // if a circuit between them throws and is skipped.
                                    roomNum++;
                                }
                            }
                            catch (Exception ex) { failures.Add($"Circuit skipped: {ex.Message}"); }
                        }
                    }
                }
                // The commit runs even when no room was created.
                trans.Commit();
            }

            bool success = true;
            string lvlName = targetLevel.Name;
            int count = createdRooms.Count;
            var rList = createdRooms;
            // Success stays true either way, and only the message marks the empty case. That case
            // also covers a level whose loops all already have rooms.
            string msg = createdRooms.Count > 0
                ? $"Successfully created {createdRooms.Count} room(s) in '{targetLevel.Name}' starting from {startingNumber}."
                : $"No enclosed walls found on level '{targetLevel.Name}' to generate rooms.";

            return new
            {
                success = success,
                level = lvlName,
                created_count = count,
                rooms = rList,
                errors = failures,
                message = msg
            };
        }

        /// <summary>
        /// 获取元素的位置点：定位点、定位线中点或包围盒中心
        /// </summary>
        internal static Autodesk.Revit.DB.XYZ GetElementLocation(Autodesk.Revit.DB.Element element)
        {
            // The checks run in order: a point location first, then the midpoint of a location
            // curve, then the centre of the bounding box.
            if (element.Location is Autodesk.Revit.DB.LocationPoint locationPoint)
            {
                return locationPoint.Point;
            }
            if (element.Location is Autodesk.Revit.DB.LocationCurve locationCurve)
            {
                // Normalized parameter 0.5 is the curve's midpoint whatever its length, so a curve
                // from (0,0,0) to (10,0,0) gives (5,0,0).
                return locationCurve.Curve.Evaluate(0.5, true);
            }
            // Passing a null view requests the model bounding box.
            var box = element.get_BoundingBox(null);
            if (box != null)
            {
                return (box.Min + box.Max) * 0.5;
            }
            // An element with none of these returns the origin, which cannot be told apart from an
            // element actually placed there.
            return Autodesk.Revit.DB.XYZ.Zero;
        }
    }
}
