/*
 * Records one property of one material as compared between the two families. Both values are kept
 * as text and start as "-" when unset. Badge text and colour come from Status on each read. Any
 * status other than Added, Removed or Changed displays as Same.
 */
using DimensionTools;

namespace RalroLix.FamilyManager.Compare.Models;

/// <summary>
/// Represents property differences in Material assets within the family.
/// </summary>
public class MaterialComparisonItem
{
    public string MaterialName { get; set; }
    public string ParameterName { get; set; }
    public string ValueA { get; set; } = "-";
    public string ValueB { get; set; } = "-";
    public DiffStatus Status { get; set; }
    public DiffPriority Priority { get; set; } = DiffPriority.Major;

    public string StatusBadgeText => Status switch
    {
        DiffStatus.Added => "+ Added",
        DiffStatus.Removed => "- Removed",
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
