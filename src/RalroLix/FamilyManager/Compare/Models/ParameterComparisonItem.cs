/*
 * Describes one family parameter compared across both families: whether it is shared on each side,
 * its parameter type on each side, its status and its priority. Badge text and hex colour are
 * derived from Status on each read, with Added meaning only in B and Removed only in A.
 */
using DimensionTools;

namespace RalroLix.FamilyManager.Compare.Models;

/// <summary>
/// Represents the differences found for a single family parameter.
/// </summary>
public class ParameterComparisonItem
{
    public string ParameterName { get; set; }
    /// <summary>
    /// Kept per side, so a parameter can be shared in A and not in B.
    /// </summary>
    public bool IsSharedA { get; set; }
    public bool IsSharedB { get; set; }
    public DiffStatus Status { get; set; }
    public DiffPriority Priority { get; set; } = DiffPriority.Major;
    public string Details { get; set; }

    /// <summary>
    /// Both types default to "-", so a side that was never set still shows a placeholder.
    /// </summary>
    public string ParameterTypeA { get; set; } = "-";
    public string ParameterTypeB { get; set; } = "-";

    /// <summary>
    /// Changed is shown as a definition change; every status not named falls to Same.
    /// </summary>
    public string StatusBadgeText => Status switch
    {
        DiffStatus.Added => "+ Added (Only in B)",
        DiffStatus.Removed => "- Removed (Only in A)",
        DiffStatus.Changed => "~ Definition Changed",
        _ => "✓ Same"
    };

    public string StatusBadgeColor => Status switch
    {
        DiffStatus.Added => "#A6E3A1",
        DiffStatus.Removed => "#F38BA8",
        DiffStatus.Changed => "#FAB387",
        _ => "#89B4FA"
    };
}
