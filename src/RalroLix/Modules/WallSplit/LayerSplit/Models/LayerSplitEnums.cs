/*
 * Choices of the layer-split dialog and the request the view model queues for the external
 * handler.
 */
namespace RalroLix.Modules.WallSplit.LayerSplit.Models
{
    /// <summary>How a wall's layers are grouped into new walls (see LayerGrouper).</summary>
    public enum LayerPresetOption
    {
        SplitEveryLayer,
        FinishCoreFinish,
        CoreOnly,
        FinishOnly,
        Custom
    }

    /// <summary>Which face of the original wall the new stack of walls keeps.</summary>
    public enum AlignmentOption
    {
        KeepExteriorFace,
        KeepCenterline,
        KeepInteriorFace
    }

    /// <summary>What happens to the original wall once its layers stand as their own walls.</summary>
    public enum OriginalWallOption
    {
        DeleteOriginal,
        HideOriginal,
        KeepOriginal
    }

    /// <summary>Which walls a run takes.</summary>
    public enum SourceScope
    {
        ActiveSelection,
        ActiveView,
        EntireProject
    }

    /// <summary>Side of the core a layer group lies on, used to trim group lines at corners.</summary>
    public enum LayerSide
    {
        Core,
        Exterior,
        Interior
    }

    /// <summary>Request that LayerSplitExternalHandler runs on its next Execute; Non is idle.</summary>
    public enum HandlerAction
    {
        Non,
        Analyze,
        Split,
        JoinByPriority
    }
}
