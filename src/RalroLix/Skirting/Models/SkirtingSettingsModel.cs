/*
 * Settings of one skirting run, built by SkirtingViewModel.BuildSettingsModel and read by
 * RoomSkirtingAnalyzer (scan) and SkirtingAnalyzer (creation). Offsets are in feet.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalroLix.Skirting.Models
{
    public enum RoomSelectionMode
    {
        SelectedRooms,
        CurrentViewRooms,
        AllProjectRooms
    }

    /// <summary>
    /// What to do with walls that already carry a tagged skirting sweep. The view model sets
    /// SkipExisting and the analyzer reads Skip: both name the one member.
    /// </summary>
    public enum ExistingSkirtingMode
    {
        SkipExisting,
        Skip = SkipExisting,
        ReplaceExisting,
        UpdateExisting
    }

    public class SkirtingSettingsModel
    {
        public RoomSelectionMode SelectionMode { get; set; } = RoomSelectionMode.SelectedRooms;
        public List<ElementId> SelectedRoomIds { get; set; } = new List<ElementId>();
        public ElementId SelectedSweepTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId SelectedProfileId { get; set; } = ElementId.InvalidElementId;
        public ElementId SelectedMaterialId { get; set; } = ElementId.InvalidElementId;
        public double HorizontalOffsetFeet { get; set; }
        public double VerticalOffsetFeet { get; set; }
        public bool IncludeInnerLoops { get; set; } = true;
        public bool IncludeLinkedModels { get; set; } = true;
        public bool AutoJoinCorners { get; set; } = true;
        public bool CleanOverlappingSegments { get; set; } = true;
        public bool DetectExistingSkirting { get; set; } = true;
        public ExistingSkirtingMode ExistingMode { get; set; } = ExistingSkirtingMode.SkipExisting;
    }
}
