/*
 * The request the skirting window queues for SkirtingExternalEventHandler. The view model raises
 * Create and the handler runs CreateSkirting: both name the one member.
 */
namespace RalroLix.Skirting.ViewModels
{
    public enum ExternalRequestKind
    {
        None,
        RefreshData,
        SelectRooms,
        UpdateType,
        Analyze,
        CreateSkirting,
        Create = CreateSkirting
    }
}
