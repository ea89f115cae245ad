/*
 * Copies the constraints of a source wall onto one new wall made from its layers, as the
 * LayerSplitSettings flags ask: base level and base offset, top constraint with its offset (or the
 * unconnected height), and room bounding. WallParameterCopier2 copies the remaining instance
 * values afterwards.
 */
using Autodesk.Revit.DB;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace ScheduleExport
{
    public static class WallParameterCopier
    {
        /// <summary>
        /// Returns at once if any argument is null, and each helper below skips a parameter that is
        /// missing or read-only, so a new wall that cannot take a value keeps its own.
        /// </summary>
        public static void CopyWallParameters(Wall original, Wall newWall, LayerSplitSettings settings)
        {
            if (original == null || newWall == null || settings == null)
                return;

            if (settings.PreserveBaseConstraint)
            {
                CopyElementId(original, newWall, BuiltInParameter.WALL_BASE_CONSTRAINT);
                CopyDouble(original, newWall, BuiltInParameter.WALL_BASE_OFFSET);
            }

            if (settings.PreserveTopConstraint)
            {
                Parameter topConstraint = original.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                // A top constraint of InvalidElementId means the source wall is unconnected, so
                // its height lives in WALL_USER_HEIGHT_PARAM; that height is copied instead of a
                // top level and offset that would not apply.
                if (topConstraint != null && topConstraint.AsElementId() != ElementId.InvalidElementId)
                {
                    CopyElementId(original, newWall, BuiltInParameter.WALL_HEIGHT_TYPE);
                    CopyDouble(original, newWall, BuiltInParameter.WALL_TOP_OFFSET);
                }
                else
                {
                    CopyDouble(original, newWall, BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                }
            }

            if (settings.PreserveRoomBounding)
            {
                Parameter source = original.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                Parameter target = newWall.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                // Room bounding is a yes/no parameter, which Revit stores as an integer, so it is
                // copied with AsInteger. A source without a value leaves the new wall's setting as
                // it is.
                if (source != null && source.HasValue && target != null && !target.IsReadOnly)
                    target.Set(source.AsInteger());
            }
        }

        /// <summary>
        /// A source value of InvalidElementId is not written, so a missing level on the original
        /// never clears the level the new wall already has.
        /// </summary>
        private static void CopyElementId(Wall source, Wall target, BuiltInParameter bip)
        {
            Parameter from = source.get_Parameter(bip);
            Parameter to = target.get_Parameter(bip);
            if (from == null || to == null || to.IsReadOnly) return;
            ElementId value = from.AsElementId();
            if (value != null && value != ElementId.InvalidElementId)
                to.Set(value);
        }

        /// <summary>
        /// The value goes across as Revit's raw internal number (feet for these offsets and
        /// heights), so no unit conversion is needed between the two walls.
        /// </summary>
        private static void CopyDouble(Wall source, Wall target, BuiltInParameter bip)
        {
            Parameter from = source.get_Parameter(bip);
            Parameter to = target.get_Parameter(bip);
            if (from == null || !from.HasValue || to == null || to.IsReadOnly) return;
            to.Set(from.AsDouble());
        }
    }
}
