/*
 * The choices of one layer-split run, packed by LayerSplitViewModel.BuildSettings.
 */
using System.Collections.Generic;

namespace RalroLix.Modules.WallSplit.LayerSplit.Models
{
    public class LayerSplitSettings
    {
        public SourceScope Scope { get; set; } = SourceScope.ActiveSelection;
        public LayerPresetOption Preset { get; set; } = LayerPresetOption.FinishCoreFinish;
        public AlignmentOption Alignment { get; set; } = AlignmentOption.KeepExteriorFace;
        public OriginalWallOption OriginalWallAction { get; set; } = OriginalWallOption.DeleteOriginal;
        public string CustomWallTypePrefix { get; set; } = "Split_";

        public bool CopyInstanceParameters { get; set; } = true;
        public bool PreserveBaseConstraint { get; set; } = true;
        public bool PreserveTopConstraint { get; set; } = true;
        public bool PreserveRoomBounding { get; set; } = true;
        public bool JoinGeneratedWalls { get; set; } = true;
        public bool ReuseMatchingWallTypes { get; set; } = true;
        public bool AutoCreateMissingWallTypes { get; set; } = true;
        public bool PreservePhase { get; set; } = true;
        public bool PreserveWorkset { get; set; } = true;

        /// <summary>Groups made in the layer group editor; used by the Custom preset.</summary>
        public List<LayerGroup> CustomGroups { get; set; } = new List<LayerGroup>();
    }
}
