/*
 * Scores how alike two family names or two tag sets are, each on a 0.0 to 1.0 scale, and
 * normalizes names so near-duplicates compare equal before scoring. Names are compared by
 * Levenshtein edit distance over their trimmed lowercase forms, and tag sets by Jaccard overlap of
 * their distinct, trimmed, lowercase entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalroLix.FamilyManager.Helpers
{
    public static class SimilarityEngine
    {
        /// <summary>
        /// Calculates Levenshtein similarity between two strings (0.0 to 1.0).
        /// </summary>
        public static double CalculateStringSimilarity(string source, string target)
        {
            // Null and empty are treated alike: two of them score 1.0, and one of them against
            // real text scores 0.0.
            if (string.IsNullOrEmpty(source) && string.IsNullOrEmpty(target)) return 1.0;
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target)) return 0.0;

            source = source.Trim().ToLowerInvariant();
            target = target.Trim().ToLowerInvariant();

            // Trimming can make whitespace-only inputs equal here, which also keeps maxLength from
            // being zero below.
            if (source == target) return 1.0;

            int sourceLength = source.Length;
            int targetLength = target.Length;

            // Cell [i, j] holds the edit distance between the first i characters of source and the
            // first j of target, so memory grows with the product of the lengths.
            int[,] distanceMatrix = new int[sourceLength + 1, targetLength + 1];

            for (int i = 0; i <= sourceLength; i++)
                distanceMatrix[i, 0] = i;

            for (int j = 0; j <= targetLength; j++)
                distanceMatrix[0, j] = j;

            for (int i = 1; i <= sourceLength; i++)
            {
                for (int j = 1; j <= targetLength; j++)
                {
                    int cost = (target[j - 1] == source[i - 1]) ? 0 : 1;
                    distanceMatrix[i, j] = Math.Min(
                        Math.Min(
                            distanceMatrix[i - 1, j] + 1,          // Deletion
                            distanceMatrix[i, j - 1] + 1),         // Insertion
                        distanceMatrix[i - 1, j - 1] + cost);      // Substitution
                }
            }

            int distance = distanceMatrix[sourceLength, targetLength];
            int maxLength = Math.Max(sourceLength, targetLength);
            // E.g. "chair" and "chairs" differ by one insertion, giving 1 - 1/6 ≈ 0.83.
            return 1.0 - ((double)distance / maxLength);
        }

        /// <summary>
        /// Calculates Jaccard similarity between two sets of strings (0.0 to 1.0).
        /// Formula: |Intersection| / |Union|
        /// </summary>
        public static double CalculateJaccardSimilarity(IEnumerable<string> setA, IEnumerable<string> setB)
        {
            if (setA == null || setB == null) return 0.0;

            // Entries are trimmed and lowercased before blank ones are dropped and duplicates
            // merged.
            var listA = setA.Select(s => s.Trim().ToLowerInvariant()).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            var listB = setB.Select(s => s.Trim().ToLowerInvariant()).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

            // Two sets with no usable entries score 1.0, and one empty side scores 0.0.
            if (listA.Count == 0 && listB.Count == 0) return 1.0;
            if (listA.Count == 0 || listB.Count == 0) return 0.0;

            int intersectionCount = listA.Intersect(listB).Count();
            int unionCount = listA.Union(listB).Count();

            // E.g. {Oak, Door} and {door, steel, glass} have intersection 1 and union 4, a score
            // of 0.25.
            return unionCount == 0 ? 0.0 : (double)intersectionCount / unionCount;
        }

        /// <summary>
        /// Normalizes a file name or family name by removing a trailing version or suffix and punctuation.
        /// Example: "Office_Chair_v2" -> "office chair"
        /// </summary>
        public static string NormalizeFamilyName(string name)
        {
            // Null or empty returns "". One trailing suffix preceded by underscores, hyphens or
            // spaces is stripped, then every character outside a–z and 0–9 becomes a space. So
            // "Chair_2_copy" gives "chair 2", and accented letters such as "é" become spaces.
            if (string.IsNullOrEmpty(name)) return "";

            // 1. To lowercase
            string normalized = name.ToLowerInvariant();

            // 2. Remove versions and suffixes (e.g., _v1, -final, _copy, _2)
            normalized = Regex.Replace(normalized, @"[_\-\s]+(v\d+|\d+|final|new|copy|rev\d+|draft|approved|edit)$", "", RegexOptions.IgnoreCase);

            // 3. Replace non-alphanumeric characters with spaces
            normalized = Regex.Replace(normalized, @"[^a-z0-9]", " ");

            // 4. Trim
            return normalized.Trim();
        }
    }
}
