/*
 * Builds a side-by-side comparison of two families, with one diff row for every type name and
 * every parameter name found in either family, matched case-insensitively. Types are compared by
 * presence only. Parameters found on both sides are also compared by value. Lists passed in by the
 * caller take precedence over the families' own collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.Helpers;

namespace App.Health.Rules
{
    /// <summary>
    /// Compares two families and returns a structured comparison result with type and parameter diffs.
    /// </summary>
    public class FamilyComparer : FamilyComparerBase
    {
        public FamilyCompareResult CompareFamilies(FamilyItem famA, FamilyItem famB, List<FamilyTypeItem> typesA = null, List<FamilyTypeItem> typesB = null, List<FamilyParameterItem> paramsA = null, List<FamilyParameterItem> paramsB = null)
        {
            var result = new FamilyCompareResult
            {
                FamilyA = famA,
                FamilyB = famB
            };

            // Resolve defaults
            typesA = typesA ?? famA?.Types ?? new List<FamilyTypeItem>();
            // Passed-in lists win over the families' collections. A null family or collection
            // falls back to an empty list, so either side may be absent and its names then show as
            // one-sided.
            typesB = typesB ?? famB?.Types ?? new List<FamilyTypeItem>();
            paramsA = paramsA ?? famA?.Parameters ?? new List<FamilyParameterItem>();
            paramsB = paramsB ?? famB?.Parameters ?? new List<FamilyParameterItem>();

            // ----------------------------------------------------
            // 1. Dynamic Type Comparison
            // ----------------------------------------------------
            var allTypeNames = typesA.Select(t => t.TypeName)
                                     .Union(typesB.Select(t => t.TypeName), StringComparer.OrdinalIgnoreCase)
                                     .ToList();

            // The case-insensitive union keeps the first spelling it sees, so A's casing wins when
            // both sides have a name. A's names come before B-only names, and each name triggers a
            // linear search of both lists.
            foreach (var typeName in allTypeNames)
            {
                // If a side holds the same name twice, its first entry is used.
                var tA = typesA.FirstOrDefault(t => string.Equals(t.TypeName, typeName, StringComparison.OrdinalIgnoreCase));
                var tB = typesB.FirstOrDefault(t => string.Equals(t.TypeName, typeName, StringComparison.OrdinalIgnoreCase));

                string status;
                // Only presence sets the status here. Types on both sides are reported unchanged
                // without their contents being compared.
                if (tA != null && tB != null)
                {
                    status = S.RF_Compare_Match_Unchanged;
                }
                else if (tA != null)
                {
                    status = S.RF_Compare_Extra_A_Extra_B;
                }
                else
                {
                    status = S.RF_Compare_Missing_A_Missing_B;
                }

                result.TypeDiffs.Add(new TypeDiffItem
                {
                    TypeName = typeName,
                    Status = status
                });
            }

            // ----------------------------------------------------
            // 2. Dynamic Parameter Comparison
            // ----------------------------------------------------
            var allParamNames = paramsA.Select(p => p.ParameterName)
                                       .Union(paramsB.Select(p => p.ParameterName), StringComparer.OrdinalIgnoreCase)
                                       .ToList();

            foreach (var paramName in allParamNames)
            {
                var pA = paramsA.FirstOrDefault(p => string.Equals(p.ParameterName, paramName, StringComparison.OrdinalIgnoreCase));
                var pB = paramsB.FirstOrDefault(p => string.Equals(p.ParameterName, paramName, StringComparison.OrdinalIgnoreCase));

                string status;
                if (pA != null && pB != null)
                {
                    // Values are compared ignoring case, so 'Oak' against 'OAK' counts as
                    // unchanged. Two null values also count as equal.
                    status = string.Equals(pA.Value, pB.Value, StringComparison.OrdinalIgnoreCase)
                        ? S.RF_Compare_Match_Unchanged
                        : S.RF_Compare_Match_Changed;
                }
                else if (pA != null)
                {
                    status = S.RF_Compare_Extra_A_Extra_B;
                }
                else
                {
                    status = S.RF_Compare_Missing_A_Missing_B;
                }

                // A missing side shows S.Common_Dash in place of a value. A parameter that is
                // present but has a null value shows it too.
                result.ParameterDiffs.Add(new ParameterDiffItem
                {
                    ParameterName = paramName,
                    ValueA = pA?.Value ?? S.Common_Dash,
                    ValueB = pB?.Value ?? S.Common_Dash,
                    Status = status
                });
            }

            // Type rows and parameter rows each follow union order: A's names first, then the
            // names only in B.
            return result;
        }
    }
}
