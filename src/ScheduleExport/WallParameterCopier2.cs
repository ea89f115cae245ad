/*
 * Copies instance values from a source wall onto one new wall, as the LayerSplitSettings flags
 * allow. Phases and workset are copied first, each only when its flag is set. Structural usage,
 * comments and mark follow, and finally every other writable non-ElementId parameter found on both
 * walls by its definition. Each write is guarded, so a parameter that cannot be set is skipped
 * without stopping the rest.
 */
using System;
using Autodesk.Revit.DB;
using RalroLix.Modules.WallSplit.LayerSplit.Models;

namespace ScheduleExport
{
    public static class WallParameterCopier2
    {
        /// <summary>
        /// Skips null or read-only targets and swallows any exception from the setter, so one
        /// rejected value never aborts the copy.
        /// </summary>
        private static void TrySetParameter(Parameter param, System.Action setter)
        {
            if (param == null || param.IsReadOnly)
                return;

            try
            {
                setter();
            }
            catch
            {
            }
        }

        public static void CopyParameters(Autodesk.Revit.DB.Wall sourceWall, Autodesk.Revit.DB.Wall targetWall, LayerSplitSettings settings)
        {
            if (sourceWall == null || targetWall == null || settings == null)
                return;

            // This flag gates everything, including the phase and workset steps.
            if (!settings.CopyInstanceParameters)
                return;

            if (settings.PreservePhase)
            {
                var phaseCreated = sourceWall.get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId();
                // An invalid id is never written, so the target keeps its own value in that case.
                if (phaseCreated != null && phaseCreated != ElementId.InvalidElementId)
                {
                    var param = targetWall.get_Parameter(BuiltInParameter.PHASE_CREATED);
                    TrySetParameter(param, () => param.Set(phaseCreated));
                }

                var phaseDemolished = sourceWall.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId();
                if (phaseDemolished != null && phaseDemolished != ElementId.InvalidElementId)
                {
                    var param = targetWall.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                    TrySetParameter(param, () => param.Set(phaseDemolished));
                }
            }

            if (settings.PreserveWorkset)
            {
                var worksetParam = sourceWall.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                if (worksetParam != null && worksetParam.HasValue)
                {
                    var targetParam = targetWall.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    // The workset is written as its integer value.
                    TrySetParameter(targetParam, () => targetParam.Set(worksetParam.AsInteger()));
                }
            }

            var structuralParam = sourceWall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
            if (structuralParam != null && structuralParam.HasValue)
            {
                var targetParam = targetWall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                TrySetParameter(targetParam, () => targetParam.Set(structuralParam.AsInteger()));
            }

            var commentsParam = sourceWall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (commentsParam != null && commentsParam.HasValue)
            {
                var targetParam = targetWall.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                TrySetParameter(targetParam, () => targetParam.Set(commentsParam.AsString()));
            }

            var markParam = sourceWall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            if (markParam != null && markParam.HasValue)
            {
                var targetParam = targetWall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                TrySetParameter(targetParam, () => targetParam.Set(markParam.AsString()));
            }

            // The generic pass matches values by Definition and writes them by storage type.
            // ElementId values are skipped, so phases are copied only by the step above. This loop
            // does not check PreservePhase or PreserveWorkset, and it writes comments, mark and
            // structural usage again.
            foreach (Parameter param in sourceWall.Parameters)
            {
                if (param.IsReadOnly || !param.HasValue)
                    continue;

                if (param.Definition == null)
                    continue;

                if (param.StorageType == StorageType.ElementId)
                    continue;

                var targetParam = targetWall.get_Parameter(param.Definition);
                if (targetParam == null || targetParam.IsReadOnly)
                    continue;

                // A failure here skips just this parameter, as in TrySetParameter.
                try
                {
                    switch (param.StorageType)
                    {
                        case StorageType.Double:
                            targetParam.Set(param.AsDouble());
                            break;
                        case StorageType.Integer:
                            targetParam.Set(param.AsInteger());
                            break;
                        case StorageType.String:
                            targetParam.Set(param.AsString());
                            break;
                    }
                }
                catch
                {
                }
            }
        }
    }
}
