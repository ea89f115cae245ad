/*
 * Picks at most one library item for a project family by trying a fixed cascade of rules and
 * returning at the first rule that hits. An earlier rule therefore wins even where a later rule
 * would score higher. Every non-fuzzy rule uses FirstOrDefault, so when several items qualify the
 * first one in list order is taken. The result is a tuple of match kind, item and confidence, and
 * NotInLibrary always comes with a null item and 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RalroLix.FamilyManager.ProjectAudit.Models;
using RalroLix.FamilyManager.Models;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Matches project families against library items by known family id, exact and normalized names,
    /// file names and Levenshtein distance similarity.
    /// </summary>
    public class FamilyMatcher
    {
        /// <summary>
        /// The optional checksums dictionary maps a trimmed project family name to a library
        /// FamilyId, and the lookup uses whatever key comparer the dictionary was built with.
        /// </summary>
        public static (LibraryMatchKind status, FamilyItem matched, double confidence) FindBestMatch(
            ProjectFamilyInfo projectFamily, 
            List<FamilyItem> libraryItems,
            Dictionary<string, string> checksums = null)
        {
            // With no family or an empty library the answer is always NotInLibrary, so callers
            // need no separate guard.
            if (projectFamily == null || libraryItems == null || libraryItems.Count == 0)
                return (LibraryMatchKind.NotInLibrary, null, 0);

            string cleanProjectName = projectFamily.Name?.Trim() ?? "";
            string cleanProjectCat = projectFamily.Category?.Trim() ?? "";
            string normalizedProjectName = NormalizeName(cleanProjectName);

            // 1. Known library family id lookup by name
            if (checksums != null && checksums.TryGetValue(cleanProjectName, out string checksum))
            {
                // The id comparison ignores case; if the mapped id is not in the list, matching
                // falls through to the name rules instead of failing.
                var checksumMatch = libraryItems.FirstOrDefault(x => string.Equals(x.FamilyId, checksum, StringComparison.OrdinalIgnoreCase));
                if (checksumMatch != null)
                    return (LibraryMatchKind.NameExact, checksumMatch, 1.0);
            }

            // 2. Direct Exact Name Match & Category Lock
            var exactMatch = libraryItems.FirstOrDefault(x => 
                string.Equals(x.FamilyName?.Trim(), cleanProjectName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Category?.Trim(), cleanProjectCat, StringComparison.OrdinalIgnoreCase));
            if (exactMatch != null)
                return (LibraryMatchKind.NameExact, exactMatch, 1.0);

            // 3. File Name Match
            var fileNameMatch = libraryItems.FirstOrDefault(x => 
                string.Equals(System.IO.Path.GetFileNameWithoutExtension(x.FileName)?.Trim(), cleanProjectName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Category?.Trim(), cleanProjectCat, StringComparison.OrdinalIgnoreCase));
            if (fileNameMatch != null)
                return (LibraryMatchKind.NameExact, fileNameMatch, 0.98);

            // 4. Exact Name Match (Bypass Category Lock)
            var exactNameMatch = libraryItems.FirstOrDefault(x => 
                string.Equals(x.FamilyName?.Trim(), cleanProjectName, StringComparison.OrdinalIgnoreCase));
            if (exactNameMatch != null)
                return (LibraryMatchKind.Strong, exactNameMatch, 0.9);

            // 5. Normalized Exact Name Match & Category Lock
            var normMatch = libraryItems.FirstOrDefault(x => 
                string.Equals(NormalizeName(x.FamilyName), normalizedProjectName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Category?.Trim(), cleanProjectCat, StringComparison.OrdinalIgnoreCase));
            if (normMatch != null)
                return (LibraryMatchKind.Strong, normMatch, 0.85);

            // 6. Fuzzy Matching using Levenshtein Distance restricted by identical categories
            FamilyItem bestFuzzyMatch = null;
            double maxSimilarity = 0;

            // The fuzzy step compares the trimmed, not normalized, project name with the library
            // name as stored. The strict greater-than keeps the first item among equal scores.
            var sameCategoryItems = libraryItems.Where(x => string.Equals(x.Category?.Trim(), cleanProjectCat, StringComparison.OrdinalIgnoreCase));
            foreach (var lib in sameCategoryItems)
            {
                double sim = ComputeSimilarity(cleanProjectName, lib.FamilyName);
                if (sim > maxSimilarity)
                {
                    maxSimilarity = sim;
                    bestFuzzyMatch = lib;
                }
            }

            // bestFuzzyMatch stays null when no library item shares the category or every score is
            // 0; any best score below 0.65 also ends as NotInLibrary.
            if (bestFuzzyMatch != null)
            {
                // Example: "Door" against "Doors" scores 1 - 1/5 = 0.8, which fails 0.85 but
                // passes 0.65, so it is Possible.
                if (maxSimilarity >= 0.85)
                    return (LibraryMatchKind.Strong, bestFuzzyMatch, maxSimilarity);
                if (maxSimilarity >= 0.65)
                    return (LibraryMatchKind.Possible, bestFuzzyMatch, maxSimilarity);
            }

            return (LibraryMatchKind.NotInLibrary, null, 0);
        }

        private static string NormalizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Removes every run of whitespace, hyphens and underscores before lowercasing; other
            // punctuation stays.
            string r = Regex.Replace(name, @"[\s\-_]+", "");
            return r.ToLowerInvariant();
        }

        /// <summary>
        /// Gives 1 - distance / longer length, which stays between 0 and 1 because the edit
        /// distance never exceeds the longer length. Empty input scores 0, and a case-insensitive
        /// equal pair scores 1 without running the table.
        /// </summary>
        private static double ComputeSimilarity(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2)) return 0;
            if (string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase)) return 1.0;
            int dist = LevenshteinDistance(s1.ToLowerInvariant(), s2.ToLowerInvariant());
            int maxLen = Math.Max(s1.Length, s2.Length);
            return 1.0 - ((double)dist / maxLen);
        }

        /// <summary>
        /// Classic dynamic-programming edit distance over an (n+1) by (m+1) table, using O(n·m)
        /// time and memory. d[i, j] is the fewest edits that turn the first i characters of s into
        /// the first j of t. Null arguments throw, so public callers must pass strings.
        /// </summary>
        public static int LevenshteinDistance(string s, string t)
        {
            int n = s.Length;
            int m = t.Length;
            int[,] d = new int[n + 1, m + 1];

            // Seeds the borders: turning a prefix into the empty string costs one edit per
            // character. The loops have empty bodies because the assignment happens in the
            // increment clause.
            for (int i = 0; i <= n; d[i, 0] = i++) { }
            for (int j = 0; j <= m; d[0, j] = j++) { }

            for (int i = 1; i <= n; ++i)
            {
                for (int j = 1; j <= m; ++j)
                {
                    int cost = (s[i - 1] == t[j - 1]) ? 0 : 1;
                    // Takes the cheapest of a deletion, an insertion, or a substitution, which
                    // costs nothing when the two characters are equal.
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }

            return d[n, m];
        }
    }
}
