/*
 * The request a WallJobDispatcher carries out when its external event runs: None means nothing is
 * pending.
 */
namespace Licensing
{
    public enum WallJobAction
    {
        None,
        RefreshData,
        Analyze,
        Generate,
        RevitUndo,
        RevitRedo
    }
}
