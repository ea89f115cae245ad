/*
 * Holds one nested family found in A, B or both, with badge text and colour derived from its
 * status. Added means present only in B and Removed only in A. Same and any unnamed status share
 * the last badge.
 */
using DimensionTools;

namespace RalroLix.FamilyManager.Compare.Models;

/// <summary>
/// Represents added, removed, or modified nested family structures.
/// </summary>
public class NestedFamilyComparisonItem
{
    public string FamilyName { get; set; }
    public DiffStatus Status { get; set; }
    /// <summary>
    /// Starts as "Generic Models" unless the producer sets it.
    /// </summary>
    public string Category { get; set; } = "Generic Models";
    /// <summary>
    /// Starts at the enum's zero value, unlike the other item models, which start at Major.
    /// </summary>
    public DiffPriority Priority { get; set; }
    public string Details { get; set; }

    public string StatusBadgeText => Status switch
    {
        DiffStatus.Added => "+ Added (Only in B)",
        DiffStatus.Removed => "- Removed (Only in A)",
        DiffStatus.Changed => "~ Changed",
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
