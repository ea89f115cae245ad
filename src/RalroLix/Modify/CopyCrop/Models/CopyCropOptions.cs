/*
 * Switches for the crop copy, passed from the dialog to ApplyCropToTargets; all are on by default.
 */
namespace RalroLix.Modify.CopyCrop.Models
{
    public class CopyCropOptions
    {
        public bool CopyNonRectangularShape { get; set; } = true;
        public bool CopyAnnotationCrop { get; set; } = true;
        public bool MatchCropVisibility { get; set; } = true;
        public bool ActivateCropInTargets { get; set; } = true;
        public bool UnlinkScopeBoxIfAssigned { get; set; } = true;
    }
}
