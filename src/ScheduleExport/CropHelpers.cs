/*
 * Reads the document's eligible views into list items for the dialog, and later copies one view's
 * crop onto a set of target views. CollectViewCropItems keeps only non-template plan, section,
 * elevation and detail views, recording the scope box, sketch and crop states behind the dialog
 * badges. ApplyCropToTargets caches the source crop once, then handles each target in turn: clear
 * or respect a scope box, optionally turn cropping on, copy the sketched shape or fit a rectangle,
 * then match visibility and annotation crop. Every outcome lands in one CopyCropResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Modify.CopyCrop.Models;

namespace ScheduleExport
{
    public static class CropHelpers
    {
        /// <summary>
        /// Returns an empty list for a null document; any view that throws while being read is
        /// dropped without a message.
        /// </summary>
        public static List<ViewCropItemModel> CollectViewCropItems(Document doc, View activeView)
        {
            List<ViewCropItemModel> result = new List<ViewCropItemModel>();
            if (doc == null) return result;

            var collector = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>();

            foreach (var view in collector.Where(v => !v.IsTemplate && IsSupportedViewType(v.ViewType)))
            {
                try
                {
                    // Views without the crop-visible parameter cannot show a crop, so they are
                    // left out.
                    if (view.get_Parameter(BuiltInParameter.VIEWER_CROP_REGION_VISIBLE) == null)
                        continue;

                    bool hasShape = false;
                    ViewCropRegionShapeManager shapeMgr = view.GetCropRegionShapeManager();
                    if (shapeMgr != null && shapeMgr.ShapeSet)
                        hasShape = true;

                    Parameter scopeBoxParam = view.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                    bool hasScopeBox = false;
                    string scopeBoxName = null;

                    if (scopeBoxParam != null)
                    {
                        ElementId sbId = scopeBoxParam.AsElementId();
                        // An invalid id means no scope box; when the id is set but its element is
                        // not found, the view still counts as having one, named "Scope Box".
                        if (sbId != null && sbId != ElementId.InvalidElementId)
                        {
                            hasScopeBox = true;
                            var sbElem = doc.GetElement(sbId);
                            scopeBoxName = sbElem != null ? sbElem.Name : "Scope Box";
                        }
                    }

                    var levelName = "-";
                    if (view.GenLevel != null)
                        levelName = view.GenLevel.Name;

                    // Check whether annotation crop is active
                    bool hasAnnCrop = false;
                    Parameter annCropParam = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                    // The parameter is stored as an integer where 1 means on.
                    if (annCropParam != null && annCropParam.AsInteger() == 1)
                    {
                        hasAnnCrop = true;
                    }

                    result.Add(new ViewCropItemModel
                    {
                        ViewId = view.Id,
                        ViewName = view.Name,
                        ViewType = view.ViewType,
                        ViewTypeDisplay = GetViewTypeDisplay(view.ViewType),
                        LevelName = levelName,
                        HasScopeBox = hasScopeBox,
                        ScopeBoxName = scopeBoxName,
                        HasCustomShape = hasShape,
                        IsCropActive = view.CropBoxActive,
                        IsCropVisible = view.CropBoxVisible,
                        HasAnnotationCrop = hasAnnCrop,
                        IsActiveView = activeView != null && view.Id == activeView.Id
                    });
                }
                catch
                {
                }
            }

            // Sorted by display type, then by name; e.g. all "Ceiling Plan" entries come before
            // "Floor Plan" ones.
            return result.OrderBy(v => v.ViewTypeDisplay).ThenBy(v => v.ViewName).ToList();
        }

        /// <summary>
        /// The same set of types that the dialog's Plans, Sections and Elevations tabs divide up.
        /// </summary>
        public static bool IsSupportedViewType(ViewType vt)
        {
            return vt == ViewType.FloorPlan ||
                   vt == ViewType.CeilingPlan ||
                   vt == ViewType.EngineeringPlan ||
                   vt == ViewType.Section ||
                   vt == ViewType.Elevation ||
                   vt == ViewType.Detail;
        }

        /// <summary>
        /// Display names used for sorting, search and the source details line; the default branch
        /// is not reached for collected views, since all of them pass IsSupportedViewType.
        /// </summary>
        public static string GetViewTypeDisplay(ViewType vt)
        {
            switch (vt)
            {
                case ViewType.FloorPlan: return "Floor Plan";
                case ViewType.CeilingPlan: return "Ceiling Plan";
                case ViewType.EngineeringPlan: return "Structural Plan";
                case ViewType.Section: return "Section";
                case ViewType.Elevation: return "Elevation";
                case ViewType.Detail: return "Detail";
                default: return vt.ToString();
            }
        }

        /// <summary>
        /// Each target is handled on its own: a failure on one is logged and the loop moves on.
        /// Targets that are null or equal to the source are skipped without being counted.
        /// </summary>
        public static CopyCropResult ApplyCropToTargets(Document doc, View sourceView, IList<View> targetViews, CopyCropOptions options)
        {
            var result = new CopyCropResult();
            // The message also covers an empty target list; nothing is changed in any of these
            // cases.
            if (doc == null || sourceView == null || targetViews == null || targetViews.Count == 0)
            {
                result.Errors.Add("Invalid arguments: document, source view, or target views list is null.");
                return result;
            }

            // Cache source settings
            ViewCropRegionShapeManager sourceShapeMgr = sourceView.GetCropRegionShapeManager();
            // If reading the sketched shape throws, the source is treated as rectangular and every
            // target gets the rectangle fit instead.
            bool isSourceShapeSet = sourceShapeMgr != null && sourceShapeMgr.ShapeSet;
            IList<CurveLoop> sourceShape = null;

            if (isSourceShapeSet)
            {
                try
                {
                    sourceShape = sourceShapeMgr.GetCropShape();
                }
                catch
                {
                    isSourceShapeSet = false;
                }
            }

            // Without a source box there is nothing to fit, so the whole run stops before any
            // target is touched.
            BoundingBoxXYZ sourceCropBox = sourceView.CropBox;
            if (sourceCropBox == null)
            {
                result.Errors.Add("Source view '" + sourceView.Name + "' has no valid crop box dimensions.");
                return result;
            }

            // The four corners of the source crop rectangle, taken at local Z 0 and moved into
            // model coordinates, so they can later be re-expressed in each target's own crop
            // frame.
            Transform sourceTransform = sourceCropBox.Transform;
            XYZ srcWorldMin = sourceTransform.OfPoint(new XYZ(sourceCropBox.Min.X, sourceCropBox.Min.Y, 0));
            XYZ srcWorldMax = sourceTransform.OfPoint(new XYZ(sourceCropBox.Max.X, sourceCropBox.Min.Y, 0));
            XYZ srcWorldMaxWorld = sourceTransform.OfPoint(new XYZ(sourceCropBox.Max.X, sourceCropBox.Max.Y, 0));
            XYZ srcWorldMinWorld = sourceTransform.OfPoint(new XYZ(sourceCropBox.Min.X, sourceCropBox.Max.Y, 0));

            // Cached for the sketch path, which relates the source's plane to each target's
            // through these two values.
            XYZ srcViewDir = sourceView.ViewDirection;
            XYZ srcOrigin = sourceView.Origin;

            foreach (View target in targetViews)
            {
                if (target == null || target.Id == sourceView.Id) continue;

                try
                {
                    // Handle Scope Box assignment
                    Parameter targetSb = target.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                    // A view with a scope box is unlinked first so the crop edits below act on the
                    // view's own crop. If unlinking is turned off or the parameter is read-only,
                    // the view is skipped, counted as a failure and reported as a warning.
                    if (targetSb != null && targetSb.AsElementId() != ElementId.InvalidElementId)
                    {
                        if (options.UnlinkScopeBoxIfAssigned && !targetSb.IsReadOnly)
                        {
                            targetSb.Set(ElementId.InvalidElementId);
                        }
                        else
                        {
                            result.FailureCount++;
                            result.Warnings.Add($"View '{target.Name}' has a scope box assigned. Skipped because 'Unlink Scope Box' is disabled or the parameter is read-only.");
                            continue;
                        }
                    }

                    // Activate crop if option set
                    if (options.ActivateCropInTargets)
                    {
                        // Turned on before the crop is reshaped, so a target whose crop was off
                        // shows the result.
                        target.CropBoxActive = true;
                    }

                    ViewCropRegionShapeManager targetShapeMgr = target.GetCropRegionShapeManager();
                    bool sketchCopyApplied = false;

                    // Try to copy sketched shape if available
                    if (options.CopyNonRectangularShape && isSourceShapeSet && sourceShape != null && sourceShape.Count > 0 &&
                        targetShapeMgr != null && targetShapeMgr.CanHaveShape)
                    {
                        XYZ tgtViewDir = target.ViewDirection;
                        XYZ tgtOrigin = target.Origin;

                        // Sketches are copied only between parallel planes, facing the same way or
                        // opposite ways; all other targets fall through to the rectangle fit.
                        if (srcViewDir.IsAlmostEqualTo(tgtViewDir) || srcViewDir.IsAlmostEqualTo(-tgtViewDir))
                        {
                            // Moves the sketch along the target's view direction by how far apart
                            // the two origins are along it. Example: source origin (0,0,0), target
                            // origin (0,0,10) and direction (0,0,1) give shift 10 and a move of
                            // (0,0,10). With direction (0,0,-1), shift is -10 and the move is
                            // still (0,0,10).
                            double shift = (tgtOrigin - srcOrigin).DotProduct(tgtViewDir);
                            Transform move = Transform.CreateTranslation(shift * tgtViewDir);

                            // Only the first loop of the source shape is carried over.
                            CurveLoop sourceLoop = sourceShape[0];
                            CurveLoop targetLoop = new CurveLoop();
                            foreach (Curve curve in sourceLoop)
                            {
                                targetLoop.Append(curve.CreateTransformed(move));
                            }

                            // A shape the target rejects leaves sketchCopyApplied false, so the
                            // rectangle fit below still runs.
                            if (targetShapeMgr.IsCropRegionShapeValid(targetLoop))
                            {
                                targetShapeMgr.SetCropShape(targetLoop);
                                sketchCopyApplied = true;
                            }
                        }
                    }

                    // If sketched copy failed or was disabled, snap to rectangle
                    if (!sketchCopyApplied)
                    {
                        // Any old sketch on the target is removed first so the rectangular crop
                        // box takes effect; a failed removal is ignored.
                        if (targetShapeMgr != null && targetShapeMgr.ShapeSet)
                        {
                            try
                            {
                                targetShapeMgr.RemoveCropRegionShape();
                            }
                            catch
                            {
                            }
                        }

                        BoundingBoxXYZ targetCropBox = target.CropBox;
                        if (targetCropBox != null)
                        {
                            // The source corners go into target crop coordinates, and their X/Y
                            // bounds become the new box. Example: with an identity target
                            // transform and a source box (0,0)-(4,3) translated by (10,0,0), the
                            // corners span X 10..14 and Y 0..3, so the target box becomes
                            // (10,0)-(14,3). Z stays the target's own.
                            Transform invTgtTransform = targetCropBox.Transform.Inverse;
                            XYZ p1 = invTgtTransform.OfPoint(srcWorldMin);
                            XYZ p2 = invTgtTransform.OfPoint(srcWorldMax);
                            XYZ p3 = invTgtTransform.OfPoint(srcWorldMaxWorld);
                            XYZ p4 = invTgtTransform.OfPoint(srcWorldMinWorld);

                            double newMinX = Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
                            double newMaxX = Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
                            double newMinY = Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y));
                            double newMaxY = Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));

                            targetCropBox.Min = new XYZ(newMinX, newMinY, targetCropBox.Min.Z);
                            targetCropBox.Max = new XYZ(newMaxX, newMaxY, targetCropBox.Max.Z);
                            target.CropBox = targetCropBox;
                        }
                    }

                    // Copy Visibilities
                    if (options.MatchCropVisibility)
                    {
                        // Runs after the crop is set, whichever path set it.
                        target.CropBoxVisible = sourceView.CropBoxVisible;
                    }

                    // Copy Annotation Crop values
                    if (options.CopyAnnotationCrop)
                    {
                        Parameter srcAnnCrop = sourceView.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                        Parameter tgtAnnCrop = target.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                        // The active flag is copied as its raw integer value.
                        if (srcAnnCrop != null && tgtAnnCrop != null && !tgtAnnCrop.IsReadOnly)
                        {
                            tgtAnnCrop.Set(srcAnnCrop.AsInteger());
                        }

                        // Offsets are copied only when both views support annotation crop; errors
                        // while setting them are ignored, and the target still counts as updated.
                        if (sourceShapeMgr != null && targetShapeMgr != null &&
                            sourceShapeMgr.CanHaveAnnotationCrop && targetShapeMgr.CanHaveAnnotationCrop)
                        {
                            try
                            {
                                targetShapeMgr.LeftAnnotationCropOffset = sourceShapeMgr.LeftAnnotationCropOffset;
                                targetShapeMgr.RightAnnotationCropOffset = sourceShapeMgr.RightAnnotationCropOffset;
                                targetShapeMgr.TopAnnotationCropOffset = sourceShapeMgr.TopAnnotationCropOffset;
                                targetShapeMgr.BottomAnnotationCropOffset = sourceShapeMgr.BottomAnnotationCropOffset;
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Reached only when nothing above threw for this target.
                    result.SuccessCount++;
                    result.SuccessMessages.Add($"Updated '{target.Name}' successfully.");
                }
                catch (Exception ex)
                {
                    // These failures are counted together with the scope-box skips, but they are
                    // listed under Errors rather than Warnings.
                    result.FailureCount++;
                    result.Errors.Add($"Failed on '{target.Name}': {ex.Message}");
                }
            }

            return result;
        }
    }
}
