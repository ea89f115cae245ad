/*
 * Graphic-override side of Smart Match: reads which per-element overrides a source element has in
 * a view, and puts a source's overrides on a target element in that view. In reset mode the
 * target's overrides are replaced by the source's; otherwise only the overrides set on the source
 * are laid over the target's own. Writes change the document, so the caller holds a transaction
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalroLix.Modify.SmartMatch.Models;

namespace ScheduleExport
{
    public static class OverrideMatcher
    {
        /// <summary>
        /// Each override that can be matched: its label, whether a settings object sets it, and how
        /// to copy it from one settings object onto another.
        /// </summary>
        private static readonly List<(string Label, Func<OverrideGraphicSettings, bool> IsSet, Action<OverrideGraphicSettings, OverrideGraphicSettings> Copy)> Aspects =
            new List<(string, Func<OverrideGraphicSettings, bool>, Action<OverrideGraphicSettings, OverrideGraphicSettings>)>
            {
                ("Halftone", s => s.Halftone, (s, t) => t.SetHalftone(s.Halftone)),
                ("Transparency", s => s.Transparency > 0, (s, t) => t.SetSurfaceTransparency(s.Transparency)),
                ("Projection line color", s => IsValidColor(s.ProjectionLineColor), (s, t) => t.SetProjectionLineColor(s.ProjectionLineColor)),
                ("Projection line weight", s => s.ProjectionLineWeight > 0, (s, t) => t.SetProjectionLineWeight(s.ProjectionLineWeight)),
                ("Projection line pattern", s => IsValidId(s.ProjectionLinePatternId), (s, t) => t.SetProjectionLinePatternId(s.ProjectionLinePatternId)),
                ("Surface pattern", s => IsValidId(s.SurfaceForegroundPatternId), (s, t) => t.SetSurfaceForegroundPatternId(s.SurfaceForegroundPatternId)),
                ("Surface pattern color", s => IsValidColor(s.SurfaceForegroundPatternColor), (s, t) => t.SetSurfaceForegroundPatternColor(s.SurfaceForegroundPatternColor)),
                ("Cut line color", s => IsValidColor(s.CutLineColor), (s, t) => t.SetCutLineColor(s.CutLineColor)),
                ("Cut line weight", s => s.CutLineWeight > 0, (s, t) => t.SetCutLineWeight(s.CutLineWeight)),
            };

        private static bool IsValidColor(Color c) => c != null && c.IsValid;
        private static bool IsValidId(ElementId id) => id != null && id != ElementId.InvalidElementId;

        /// <summary>
        /// Names the element and lists the overrides it has in the view, e.g. "Halftone, Cut line
        /// weight"; HasOverrides is false when it has none.
        /// </summary>
        public static OverrideMatchInfo ReadCurrentOverrides(Document doc, View view, Element element)
        {
            OverrideMatchInfo info = new OverrideMatchInfo();
            if (element == null) return info;

            info.SourceElementTitle = (element.Category?.Name ?? "Element") + ": " + element.Name;
            if (view == null) return info;

            OverrideGraphicSettings settings = view.GetElementOverrides(element.Id);
            List<string> set = Aspects.Where(a => a.IsSet(settings)).Select(a => a.Label).ToList();
            info.HasOverrides = set.Count > 0;
            info.SummaryText = string.Join(", ", set);
            return info;
        }

        /// <summary>
        /// Puts the source overrides on the target in the view. A missing view or settings, or a
        /// target that may not be changed, is skipped with the reason.
        /// </summary>
        public static MatchTargetResult ApplyOverrides(Document doc, View view, OverrideGraphicSettings source, Element target, OverrideCopyOptions options)
        {
            MatchTargetResult result = new MatchTargetResult
            {
                ElementId = target?.Id,
                ElementName = target?.Name,
                CategoryName = target?.Category?.Name
            };

            if (view == null || source == null)
            {
                result.Skipped = true;
                result.Reason = "No view or no source overrides.";
                return result;
            }

            if (!ParameterHelpers.ValidateElement(target, out string error))
            {
                result.Skipped = true;
                result.Reason = error;
                return result;
            }

            OverrideGraphicSettings applied;
            if (options != null && options.ResetMode)
            {
                applied = new OverrideGraphicSettings(source);
            }
            else
            {
                applied = new OverrideGraphicSettings(view.GetElementOverrides(target.Id));
                foreach (var aspect in Aspects.Where(a => a.IsSet(source)))
                    aspect.Copy(source, applied);
            }

            view.SetElementOverrides(target.Id, applied);
            result.Success = true;
            result.Reason = "Overrides applied.";
            return result;
        }
    }
}
