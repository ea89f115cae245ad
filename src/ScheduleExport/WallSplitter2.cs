/*
 * Creates one replacement wall for a layer group along a given base curve, taking its level,
 * height and structural flag from the original wall. Any null input, or an original wall with no
 * level that can be found, returns null, so callers must check the result. After creation, joins
 * are allowed at both ends, the base offset is set to zero, and two parameter copiers run in turn.
 * Each of these steps has its own try block, so a failure in one step does not stop the steps
 * after it.
 */
using Autodesk.Revit.DB;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace ScheduleExport
{
    public static class WallSplitter2
    {
        public static Wall CreateSplitWall(
            Document doc,
            Wall originalWall,
            Curve baseCurve,
            WallType newWallType,
            LayerSplitSettings settings)
        {
            if (doc == null || originalWall == null || baseCurve == null || newWallType == null)
            {
                return null;
            }

            ElementId levelId = originalWall.LevelId;
            if (levelId == ElementId.InvalidElementId)
            {
                // When the wall reports no LevelId, the base constraint parameter is tried as a
                // second source for the level.
                levelId = originalWall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId() ?? ElementId.InvalidElementId;
            }

            if (levelId == ElementId.InvalidElementId)
            {
                return null;
            }

            // Height is in Revit internal feet, and 10.0 is used only when the unconnected height
            // parameter is absent.
            double height = originalWall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 10.0;
            bool isStructural = originalWall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() != 0;

            // The base offset is 0 and flip is false, so the wall sits directly on the curve at
            // the resolved level.
            Wall newWall = Wall.Create(doc, baseCurve, newWallType.Id, levelId, height, 0, false, isStructural);

            if (newWall != null)
            {
                // Allow joins
                try
                {
                    WallUtils.AllowWallJoinAtEnd(newWall, 0);
                    WallUtils.AllowWallJoinAtEnd(newWall, 1);
                }
                catch { }

                // Reset base offset
                try
                {
                    var newBaseOffset = newWall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                    if (newBaseOffset != null && !newBaseOffset.IsReadOnly)
                    {
                        newBaseOffset.Set(0);
                    }
                }
                catch { }

                // Copy wall parameters
                try
                {
                    WallParameterCopier.CopyWallParameters(originalWall, newWall, settings);
                }
                catch { }

                // Copy further parameters
                try
                {
                    WallParameterCopier2.CopyParameters(originalWall, newWall, settings);
                }
                catch { }
            }

            return newWall;
        }
    }
}
