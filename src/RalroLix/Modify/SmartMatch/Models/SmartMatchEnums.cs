/*
 * The choices of the Smart Match palette: what is matched (mode), which faces a batch paint
 * reaches, what Type mode does with the source type, and which Revit-side action the palette asks
 * the external event handler to run.
 */
namespace RalroLix.Modify.SmartMatch.Models
{
    /// <summary>
    /// Parsed from the palette's command parameter by name, so the names are those the view passes.
    /// </summary>
    public enum SmartMatchMode
    {
        Material,
        Instance,
        Type,
        Override
    }

    public enum BatchFaceStrategy
    {
        Orientation,
        Exterior,
        AllFaces
    }

    /// <summary>
    /// The palette calls the switch "AssignType" and the match commands "SwitchType": both name the
    /// one action that gives the target the source's type, so they share one value.
    /// </summary>
    public enum TypeMatchAction
    {
        AssignType,
        SwitchType = AssignType,
        CopyParameters
    }

    public enum ExternalActionKind
    {
        None,
        PickSource,
        StartMatchMode,
        PickAndMatch,
        MatchAllInView
    }
}
