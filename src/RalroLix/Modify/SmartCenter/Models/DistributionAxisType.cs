/*
 * How a fitted distribution axis lies: Horizontal for the X axis, Vertical for the Y or Z axis,
 * Diagonal for any other direction; Undetermined until an axis is computed.
 */
namespace RalroLix.Modify.SmartCenter.Models
{
    public enum DistributionAxisType
    {
        Undetermined,
        Horizontal,
        Vertical,
        Diagonal
    }
}
