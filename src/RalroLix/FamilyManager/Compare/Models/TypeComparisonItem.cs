/*
 * Models one family type found in A, B or both, together with the per-parameter value diffs inside
 * that type. The type's own Status and its list of TypePropertyDiff entries are set separately.
 * The change count and the Changed badge text are recomputed from that list on every read, so they
 * follow later edits to it. Both classes map status to badge text and hex colour in the same way
 * as the other comparison items.
 */
using System.Collections.Generic;
using System.Linq;
using DimensionTools;

namespace RalroLix.FamilyManager.Compare.Models;

/// <summary>
/// Represents an individual property/parameter value change inside a Family Type.
/// </summary>
public class TypePropertyDiff
{
    public string ParameterName { get; set; }
    public string ValueA { get; set; } = "-";
    public string ValueB { get; set; } = "-";
    public DiffStatus Status { get; set; }

    /// <summary>
    /// Any status other than the three named shows as Same.
    /// </summary>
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

/// <summary>
/// Represents comparison differences and individual parameter value changes for a single Family Type.
/// </summary>
public class TypeComparisonItem
{
    public string TypeName { get; set; }
    public DiffStatus Status { get; set; }
    /// <summary>
    /// Set independently of Status; nothing here keeps the two flags consistent with it.
    /// </summary>
    public bool ExistsInA { get; set; }
    public bool ExistsInB { get; set; }
    public DiffPriority Priority { get; set; } = DiffPriority.Major;

    /// <summary>List of parameter-level changes inside this specific Type (e.g. Width: 900mm -> 1000mm).</summary>
    public List<TypePropertyDiff> Properties { get; set; } = [];

    /// <summary>
    /// Any entry not marked Same counts, so added and removed values are included; an empty list
    /// gives false.
    /// </summary>
    public bool HasPropertyDifferences => Properties.Any(p => p.Status != DiffStatus.Same);
    /// <summary>
    /// Walks the list on each read; for example entries Same, Changed and Added give 2.
    /// </summary>
    public int ChangedPropertiesCount => Properties.Count(p => p.Status != DiffStatus.Same);

    public string StatusBadgeText => Status switch
    {
        DiffStatus.Added => "+ Added (Only in B)",
        DiffStatus.Removed => "- Removed (Only in A)",
        DiffStatus.Changed => $"~ Changed ({ChangedPropertiesCount} values)",
        _ => "✓ Identical"
    };

    public string StatusBadgeColor => Status switch
    {
        DiffStatus.Added => "#A6E3A1",
        DiffStatus.Removed => "#F38BA8",
        DiffStatus.Changed => "#FAB387",
        _ => "#89B4FA"
    };
}
