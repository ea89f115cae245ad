/*
 * Collects target rooms from the current selection, the active view or the whole document. It then
 * walks each room's boundary segments, measured at finish faces, and counts the bounding elements
 * by kind. Structural columns and walls are tallied separately, walls that already carry finish
 * data are counted, and elements judged to come from linked models go into their own counters.
 * Each call to ScanRooms resets all counts, and TargetRooms then holds the rooms of that scan.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace Licensing
{
    public class RoomBoundaryScanner
    {
        public int RoomsFound { get; private set; }
        public int WallsFound { get; private set; }
        public int ColumnsFound { get; private set; }
        public int ExistingFinishWalls { get; private set; }
        public int LinkedWallsFound { get; private set; }
        public int LinkedColumnsFound { get; private set; }

        private List<Room> _targetRooms = new List<Room>();
        public List<Room> TargetRooms => _targetRooms;

        public void ScanRooms(UIDocument uidoc, WallFinishSettings settings)
        {
            Document doc = uidoc.Document;
            // Clearing matters only for the selection branch, which adds to the existing list. The
            // collector branch replaces the list entirely.
            _targetRooms.Clear();

            if (settings.IsUseSelection)
            {
                var selection = uidoc.Selection.GetElementIds();
                foreach (var id in selection)
                {
                    Room r = doc.GetElement(id) as Room;
                    // Only selected elements that are rooms with positive area are kept. Other
                    // selected elements and rooms with zero area, such as unplaced or unenclosed
                    // rooms, are skipped.
                    if (r != null && r.Area > 0)
                    {
                        _targetRooms.Add(r);
                    }
                }
            }
            else
            {
                FilteredElementCollector collector = new FilteredElementCollector(doc);
                if (settings.IsActiveViewOnly)
                {
                    // Replaces the document-wide collector, so only rooms visible in the active
                    // view are gathered.
                    collector = new FilteredElementCollector(doc, doc.ActiveView.Id);
                }

                _targetRooms = collector.OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>()
                    .Where(r => r.Area > 0)
                    .ToList();
            }

            // RoomsFound is the number of rooms with positive area, not the number of selected
            // elements. For example, selecting two rooms and a door gives 2.
            RoomsFound = _targetRooms.Count;
            WallsFound = 0;
            ColumnsFound = 0;
            ExistingFinishWalls = 0;
            LinkedWallsFound = 0;
            LinkedColumnsFound = 0;

            // Finish location places boundaries at the finish faces of bounding elements rather
            // than at their centerlines or cores.
            SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };

            foreach (Room room in _targetRooms)
            {
                IList<IList<BoundarySegment>> boundaries = room.GetBoundarySegments(options);
                // Rooms without boundaries contribute nothing. Segments whose element cannot be
                // resolved are skipped below.
                if (boundaries == null) continue;

                foreach (IList<BoundarySegment> loop in boundaries)
                {
                    foreach (BoundarySegment segment in loop)
                    {
                        Element element = doc.GetElement(segment.ElementId);
                        if (settings.IncludeLinkedModels && segment.LinkElementId != ElementId.InvalidElementId && element is RevitLinkInstance link)
                            element = link.GetLinkDocument()?.GetElement(segment.LinkElementId);
                        if (element != null)
                        {
                            bool isLinked = false;
                            if (settings.IncludeLinkedModels && element != null)
                            {
                                // The element counts as linked when its owning document has a
                                // different title from the host or is itself a linked document.
                                // With IncludeLinkedModels off, everything is counted as host
                                // content.
                                isLinked = element.Document.Title != doc.Title || element.Document.IsLinked;
                            }

                            // Columns are tested first. Anything that is neither a structural
                            // column nor a wall, such as an architectural column or a room
                            // separation line, is not counted at all.
                            if (IsStructuralColumn(element))
                            {
                                if (isLinked) LinkedColumnsFound++;
                                else ColumnsFound++;
                            }
                            else if (element is Wall wall)
                            {
                                if (isLinked) LinkedWallsFound++;
                                else
                                {
                                    WallsFound++;
                                    // Existing finishes are counted only among host walls, so
                                    // linked walls never add to ExistingFinishWalls.
                                    if (WallFinishStorage.HasFinishEntity(wall)) ExistingFinishWalls++;
                                }
                            }
                        }
                    }
                }
            }
        }

        private static bool IsStructuralColumn(Element element)
        {
            FamilyInstance fi = element as FamilyInstance;
            if (fi?.Symbol.Category != null)
            {
                // The check uses the type's category rather than the instance's. The integer
                // category value is compared with OST_StructuralColumns, and a family type without
                // a category yields false.
                return ElementIdConverter.GetIntegerValue(fi.Symbol.Category.Id) == (int)BuiltInCategory.OST_StructuralColumns;
            }
            return false;
        }
    }
}
