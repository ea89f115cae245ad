/*
 * Predicts what happens to each parameter's value when a family is moved to a target version.
 * Parameter names are matched case-insensitively. Names in both versions are checked for a data
 * type change, names only in the current family are flagged as overwritten and possibly critical,
 * and names only in the target are reported as new. Once a target exists the result always has at
 * least one entry, because a placeholder stands in when neither side has parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.Sync.Models;
using RalroLix.FamilyManager.Helpers;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Calculates the impact of parameter changes between two family versions.
    /// </summary>
    public class ParameterImpactAnalyzer
    {
        public static List<ParameterImpactItem> CompareParameters(FamilyItem currentFamily, FamilyItem targetVersion)
        {
            var impacts = new List<ParameterImpactItem>();
            
            // A null target yields an empty list, not the placeholder. A null current family
            // counts as having no parameters, so every target parameter then comes back as new.
            if (targetVersion == null) return impacts;

            var targetParams = targetVersion.Parameters ?? new List<FamilyParameterItem>();
            var currentParams = currentFamily?.Parameters ?? new List<FamilyParameterItem>();

            // These case-insensitive sets drive the membership tests in both loops, so 'Width' and
            // 'WIDTH' count as the same parameter. Duplicate names collapse in the sets, but the
            // loops still give one item per occurrence.
            var targetParamNames = new HashSet<string>(targetParams.Select(p => p.ParameterName), StringComparer.OrdinalIgnoreCase);
            var currentParamNames = new HashSet<string>(currentParams.Select(p => p.ParameterName), StringComparer.OrdinalIgnoreCase);

            // 1. Check existing or modified parameters
            foreach (var currentParam in currentParams)
            {
                if (targetParamNames.Contains(currentParam.ParameterName))
                {
                    // When the target lists a name more than once, its first occurrence decides
                    // the type comparison.
                    var targetParam = targetParams.First(p => string.Equals(p.ParameterName, currentParam.ParameterName, StringComparison.OrdinalIgnoreCase));
                    
                    // Only the data type is compared, ignoring case, and values are not looked at.
                    // A current 'Width' of type Length against a target 'width' of type length is
                    // reported as preserved.
                    if (string.Equals(currentParam.ParameterType, targetParam.ParameterType, StringComparison.OrdinalIgnoreCase))
                    {
                        impacts.Add(new ParameterImpactItem
                        {
                            ParameterName = currentParam.ParameterName,
                            ImpactType = ParameterImpactType.ValuePreserved,
                            Description = S.RF_Impact_Value_Preserved
                        });
                    }
                    else
                    {
                        impacts.Add(new ParameterImpactItem
                        {
                            ParameterName = currentParam.ParameterName,
                            ImpactType = ParameterImpactType.DataTypeMismatch,
                            OldValue = currentParam.ParameterType,
                            NewValue = targetParam.ParameterType,
                            Description = $"{S.RF_Impact_Data_Type} ({currentParam.ParameterType} → {targetParam.ParameterType})"
                        });
                    }
                }
                else
                {
                    // Parameter removed in target
                    bool isCritical = IsCriticalParameter(currentParam.ParameterName);
                    // Critical status comes from the name alone. A removed 'Shared Height' gets
                    // the critical description, while a removed 'Depth' gets the ordinary
                    // overwrite one.
                    impacts.Add(new ParameterImpactItem
                    {
                        ParameterName = currentParam.ParameterName,
                        ImpactType = ParameterImpactType.WillBeOverwritten,
                        IsCritical = isCritical,
                        Description = isCritical ? S.RF_Impact_Critical_Removed : S.RF_Impact_Will_Be_Overwritten
                    });
                }
            }

            // 2. Check new parameters that don't exist in current family
            foreach (var targetParam in targetParams)
            {
                if (!currentParamNames.Contains(targetParam.ParameterName))
                {
                    impacts.Add(new ParameterImpactItem
                    {
                        ParameterName = targetParam.ParameterName,
                        ImpactType = ParameterImpactType.NewParameter,
                        Description = S.RF_Impact_New_Parameter
                    });
                }
            }

            // Default states if no changes detected
            if (impacts.Count == 0)
            {
                // Reached only when both lists are empty, since any current or target parameter
                // adds an item. The placeholder still gives the preview one row.
                impacts.Add(new ParameterImpactItem
                {
                    ParameterName = S.RF_Impact_No_Param_Changes,
                    ImpactType = ParameterImpactType.ValuePreserved,
                    Description = S.RF_Impact_Values_Preserved_Note
                });
            }

            return impacts;
        }

        /// <summary>
        /// Trims and lowercases the name, then returns true if any listed substring appears
        /// anywhere in it, so 'Area_Formula_Helper' matches. Null or empty names are never
        /// critical.
        /// </summary>
        private static bool IsCriticalParameter(string paramName)
        {
            if (string.IsNullOrEmpty(paramName)) return false;
            var normalized = paramName.Trim().ToLowerInvariant();
            return normalized.Contains("formula") 
                || normalized.Contains("công thức")
                || normalized.Contains("calculation") 
                || normalized.Contains("tính toán")
                || normalized.Contains("shared") 
                || normalized.Contains("dùng chung");
        }
    }
}
