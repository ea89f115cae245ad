/*
 * Describes one compared attribute: its two values, category, status and priority. Badge text and
 * hex colours are derived from status and priority on each read. By default a new item is a major
 * content difference with both values shown as "-".
 */
using System;
using DimensionTools;

namespace RalroLix.FamilyManager.Compare.Models;

/// <summary>
/// Professional representation of an individual metadata comparison item.
/// </summary>
public class FamilyDifferenceItem
{
    /// <summary>
    /// Each instance gets a new GUID written as 32 hex digits without dashes, so two items with
    /// equal content still have different Ids.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DiffCategory Category { get; set; }
    public string Title { get; set; }
    public DiffStatus Status { get; set; }

    public string ValueA { get; set; } = "-";
    public string ValueB { get; set; } = "-";
    public DiffPriority Priority { get; set; } = DiffPriority.Major;

    public string StatusBadgeText => Status switch
    {
        DiffStatus.Added => "+ Added",
        DiffStatus.Removed => "- Removed",
        DiffStatus.Changed => "~ Changed",
        DiffStatus.Same => "✓ Same",
        _ => "?"
    };

    /// <summary>
    /// Unknown status values fall to gray, matching the "?" badge text.
    /// </summary>
    public string StatusBadgeColor => Status switch
    {
        DiffStatus.Added => "#A6E3A1",   // Green
        DiffStatus.Removed => "#F38BA8", // Red
        DiffStatus.Changed => "#FAB387", // Orange
        DiffStatus.Same => "#89B4FA",    // Blue
        _ => "#A6ADC8"                   // Gray
    };

    public string AffectedObject { get; set; }
    public string Details { get; set; }
    public bool IsContentDifference { get; set; } = true;

    /// <summary>
    /// Any priority other than Critical or Major uses the last colour.
    /// </summary>
    public string PriorityBadgeColor => Priority switch
    {
        DiffPriority.Critical => "#F38BA8",
        DiffPriority.Major => "#FAB387",
        _ => "#94E2D5"
    };
}
