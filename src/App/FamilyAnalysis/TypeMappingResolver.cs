/*
 * Proposes, for each project type name, a type of the newer family to map onto, with a confidence
 * score. Each name runs through a cascade that stops at the first hit: trimmed case-insensitive
 * equality (1.0), equality after NormalizeTypeName (0.9), then edit-distance similarity of at
 * least 0.75. A fallback comes last and flags the mapping for a manual choice when several source
 * types exist. The output has one mapping per project name, in input order.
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
    /// Predicts mappings between project type names and family source types.
    /// </summary>
    public class TypeMappingResolver
    {
        public static List<TypeMappingItem> MapTypes(
            List<string> projectTypeNames, 
            List<FamilyTypeItem> sourceTypes)
        {
            var mappings = new List<TypeMappingItem>();

            if (projectTypeNames == null || projectTypeNames.Count == 0)
                return mappings;

            // Source types with null or empty names are dropped here, so they can never be chosen
            // as a target.
            var sourceTypeNames = (sourceTypes ?? new List<FamilyTypeItem>())
                .Select(t => t.TypeName)
                .Where(t => !string.IsNullOrEmpty(t))
                .ToList();

            foreach (var projectType in projectTypeNames)
            {
                var mapping = new TypeMappingItem
                {
                    ProjectTypeName = projectType
                };

                // When there are no named source types, every project type maps onto itself at
                // full confidence.
                if (sourceTypeNames.Count == 0)
                {
                    mapping.TargetTypeName = projectType;
                    mapping.Confidence = 1.0;
                    mappings.Add(mapping);
                    continue;
                }

                // 1. Exact match (100% confidence)
                var exactMatch = sourceTypeNames.FirstOrDefault(s => string.Equals(s.Trim(), projectType.Trim(), StringComparison.OrdinalIgnoreCase));
                if (exactMatch != null)
                {
                    mapping.TargetTypeName = exactMatch;
                    mapping.Confidence = 1.0;
                    mappings.Add(mapping);
                    continue;
                }

                // 2. Normalized match
                var normProject = NormalizeTypeName(projectType);
                // The normalized form of every source name is computed again for each project
                // type. The first source whose form equals the project's form wins.
                var normMatch = sourceTypeNames.FirstOrDefault(s => NormalizeTypeName(s) == normProject);
                if (normMatch != null)
                {
                    mapping.TargetTypeName = normMatch;
                    mapping.Confidence = 0.9;
                    mappings.Add(mapping);
                    continue;
                }

                // 3. Fuzzy Match (normalized Levenshtein distance)
                string? bestMatch = null;
                double bestScore = 0;
                foreach (var source in sourceTypeNames)
                {
                    var maxLen = Math.Max(projectType.Length, source.Length);
                    if (maxLen == 0) continue;

                    var dist = FamilyMatcher.LevenshteinDistance(projectType.ToLowerInvariant(), source.ToLowerInvariant());
                    // The score is one minus the edit distance divided by the longer length,
                    // computed on lowercased but untrimmed names. 'Door 900' against 'door 910'
                    // has distance 1 over 8 characters, which gives 0.875 and passes the threshold
                    // below.
                    var score = 1.0 - (double)dist / maxLen;
                    
                    // The strict comparison keeps the earliest source when scores tie.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestMatch = source;
                    }
                }

                // Threshold for fuzzy match: 75%
                if (bestMatch != null && bestScore >= 0.75)
                {
                    mapping.TargetTypeName = bestMatch;
                    mapping.Confidence = bestScore;
                    mappings.Add(mapping);
                    continue;
                }

                // 4. Unmatched: Require Manual Mapping
                if (sourceTypeNames.Count == 1)
                {
                    // With only one source type, the fallback assigns it automatically at 0.8 and
                    // does not set the manual flag.
                    mapping.TargetTypeName = sourceTypeNames[0];
                    mapping.Confidence = 0.8;
                    mappings.Add(mapping);
                }
                else
                {
                    // Force user to choose if multiple source types exist
                    mapping.TargetTypeName = sourceTypeNames.FirstOrDefault() ?? S.Common_None;
                    // With several candidates and no match, the first source is only a placeholder
                    // target. IsManual at 0.5 marks the mapping for the user to choose.
                    mapping.Confidence = 0.5;
                    mapping.IsManual = true;
                    mappings.Add(mapping);
                }
            }

            return mappings;
        }

        private static string NormalizeTypeName(string name)
        {
            // Replaces matches of the S.RF_Regex_Special_Chars pattern with S.Common_None, then
            // lowercases the result. Null or empty input returns S.Common_None directly.
            if (string.IsNullOrEmpty(name)) return S.Common_None;
            return System.Text.RegularExpressions.Regex.Replace(name, S.RF_Regex_Special_Chars, S.Common_None).ToLowerInvariant();
        }
    }
}
