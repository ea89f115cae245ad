/*
 * Grades whether a project family can be swapped for a library family. Checks run in a fixed
 * order: missing input or a category mismatch returns at once as Incompatible, then the hosting,
 * type and parameter checks each add checklist lines and warnings, and a last step picks Level and
 * Confidence from the flags and counts gathered. Type matching and parameter comparison are handed
 * to TypeMappingResolver and ParameterImpactAnalyzer, and the private InferHosting guesses hosting
 * from name keywords and category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.ProjectAudit.Models;
using RalroLix.FamilyManager.Sync.Models;

namespace App.FamilyAnalysis
{
    public class CompatibilityChecker
    {
        /// <summary>
        /// Analyzes the compatibility of a project family with a library family.
        /// </summary>
        public static CompatibilityResult CheckCompatibility(ProjectFamilyInfo projectFamily, FamilyItem targetLibFamily)
        {
            // Starts as Unknown; every path below sets a Level before returning.
            var result = new CompatibilityResult();

            // On this early return Confidence keeps its default of 1.0, as it also does on the
            // category return below.
            if (projectFamily == null || targetLibFamily == null)
            {
                result.Level = CompatibilityLevel.Incompatible;
                result.Errors.Add("Missing project family or library family metadata");
                return result;
            }

            // 1. Compare categories (must match exactly)
            string projectCategory = projectFamily.Category?.Trim() ?? "OST_Models";
            string targetCategory = targetLibFamily.Category?.Trim() ?? "OST_Models";

            if (!string.Equals(projectCategory, targetCategory, StringComparison.OrdinalIgnoreCase))
            {
                result.CategoryMatch = false;
                result.Level = CompatibilityLevel.Incompatible;
                result.Errors.Add($"Critical Category Mismatch: Project='{projectCategory}', Library='{targetCategory}'");
                result.CheckList.Add($"✗ Category mismatch: '{projectCategory}' vs '{targetCategory}'");
                // Returns before the hosting step, so the hosting fields and flag keep their
                // defaults.
                return result;
            }

            result.CategoryMatch = true;
            result.CheckList.Add($"✓ Category match: '{projectCategory}'");

            // 2. Compare hosting properties (Infer from Category & name keywords)
            string srcHosting = InferHosting(projectFamily.Name, projectCategory);
            string tgtHosting = InferHosting(targetLibFamily.FamilyName, targetCategory);

            result.SourceHosting = srcHosting;
            result.TargetHosting = tgtHosting;

            // A hosting mismatch only warns here; the final step turns it into Review.
            if (!string.Equals(srcHosting, tgtHosting, StringComparison.OrdinalIgnoreCase))
            {
                result.HostingMatch = false;
                result.Warnings.Add($"Hosting mismatch: Family is {srcHosting}-hosted, Library family is {tgtHosting} type.");
                result.CheckList.Add($"⚠ Hosting mismatch: '{srcHosting}' vs '{tgtHosting}'");
            }
            else
            {
                result.HostingMatch = true;
                result.CheckList.Add($"✓ Hosting type match: '{srcHosting}'");
            }

            // 3. Compare Types
            var typeMappings = TypeMappingResolver.MapTypes(projectFamily.TypeNames ?? new List<string>(), targetLibFamily.Types ?? new List<FamilyTypeItem>());
            result.TypeMappings = typeMappings;
            // The two counts split the mappings at 0.75 and always add up to the total. For
            // example, three resolved types at 0.9 and one at 0.6 give 3 and 1, which leads to
            // Review. With no project types both counts are 0, and the checklist reads "All 0
            // types matched".
            int resolvedTypesCount = typeMappings.Count(m => m.IsResolved && m.Confidence >= 0.75);
            int unresolvedTypesCount = typeMappings.Count(m => !m.IsResolved || m.Confidence < 0.75);
            if (unresolvedTypesCount > 0)
            {
                result.Warnings.Add($"{unresolvedTypesCount} project type(s) could not be fully mapped with high confidence.");
                result.CheckList.Add($"⚠ {unresolvedTypesCount} unresolved/low confidence types (require review)");
            }
            else
            {
                result.CheckList.Add($"✓ All {resolvedTypesCount} types matched successfully");
            }

            // 4. Compare parameters
            var paramImpacts = ParameterImpactAnalyzer.CompareParameters(new FamilyItem
            {
                FamilyName = projectFamily.Name,
                Category = projectFamily.Category,
                Parameters = projectFamily.Parameters ?? new List<FamilyParameterItem>()
            }, targetLibFamily);
            result.ParameterImpacts = paramImpacts;

            // Only Lost impacts marked critical are counted; non-critical losses do not affect the
            // grade.
            int lostCriticalCount = paramImpacts.Count(p => p.ImpactType == ParameterImpactType.Lost && p.IsCritical);
            // Counts every New impact, whether or not it is critical.
            int newCriticalCount = paramImpacts.Count(p => p.ImpactType == ParameterImpactType.New);

            if (lostCriticalCount > 0)
            {
                result.Warnings.Add($"{lostCriticalCount} shared project parameter(s) may be removed or empty.");
                result.CheckList.Add($"⚠ {lostCriticalCount} shared parameters missing in target family");
            }
            else
            {
                result.CheckList.Add("✓ No shared parameter losses detected");
            }

            // New parameters add only a checklist line, not a warning.
            if (newCriticalCount > 0)
            {
                result.CheckList.Add($"✓ {newCriticalCount} new configuration parameter(s) will initialize");
            }

            // Assign overall compatibility level
            if (!result.CategoryMatch || result.Errors.Count > 0)
            {
                result.Level = CompatibilityLevel.Incompatible;
                result.Confidence = 0.0;
            }
            else if (!result.HostingMatch || unresolvedTypesCount > 0 || lostCriticalCount > 0)
            {
                result.Level = CompatibilityLevel.Review;
                result.Confidence = 0.70;
            }
            else if (result.Warnings.Count > 0 || newCriticalCount > 0)
            {
                result.Level = CompatibilityLevel.Warning;
                result.Confidence = 0.90;
            }
            else
            {
                result.Level = CompatibilityLevel.Safe;
                result.Confidence = 1.0;
            }

            return result;
        }

        /// <summary>
        /// Tests run in order and the first hit wins: "face" in the lower-cased name or a
        /// face-based category gives Face-Hosted, then "wall" or "cut" gives Wall-Hosted, then
        /// "window", then "level". So "Wall Face Sconce" is Face-Hosted and "Cutout" is
        /// Wall-Hosted. An empty name returns Standard even for a face-based category.
        /// </summary>
        private static string InferHosting(string name, string category)
        {
            if (string.IsNullOrEmpty(name)) return "Standard";
            string lower = name.ToLowerInvariant();
            if (lower.Contains("face") || category.Equals("OST_CurtainWallPanels", StringComparison.OrdinalIgnoreCase) || category.Equals("OST_GenericModelFaceBased", StringComparison.OrdinalIgnoreCase))
            {
                return "Face-Hosted";
            }
            if (lower.Contains("wall") || lower.Contains("cut"))
            {
                return "Wall-Hosted";
            }
            if (lower.Contains("window"))
            {
                return "Window-Hosted";
            }
            if (lower.Contains("level"))
            {
                return "Level-Hosted";
            }
            return "Standard";
        }
    }
}
