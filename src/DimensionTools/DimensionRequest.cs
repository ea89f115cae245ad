/*
 * The work item a dimensioning window hands to DimensionAnalysisHandler, and one planned dimension:
 * the line it is drawn on and the references it measures between. The view models name the
 * actions Analyze/Create/ExteriorAnalyze/ExteriorCreate and the handler names them
 * RunInterior/RunInteriorStaggered/RunExterior/RunExteriorStaggered; each pair is one action.
 */
using Autodesk.Revit.DB;

namespace DimensionTools
{
    public enum AnalysisAction
    {
        None = 0,
        RunInterior = 1,
        RunInteriorStaggered = 2,
        RunExterior = 3,
        RunExteriorStaggered = 4,

        Analyze = RunInterior,
        Create = RunInteriorStaggered,
        ExteriorAnalyze = RunExterior,
        ExteriorCreate = RunExteriorStaggered
    }

    /// <summary>
    /// A dimension planned but not yet created. FallbackReferences, when set, is tried on the same
    /// line if References gives no dimension.
    /// </summary>
    public class DimensionRequest
    {
        public Line DimensionLine { get; set; }
        public ReferenceArray References { get; set; }
        public ReferenceArray FallbackReferences { get; set; }
        public string Description { get; set; }
    }
}
