/*
 * Finds likely duplicate families and ranks them. Families are grouped by category, every
 * unordered pair in a group is scored, and pairs at or above the threshold are returned with the
 * highest score first. A pair scores 1.0 when the file hashes are identical. Otherwise it scores a
 * weighted sum of name similarity, category equality, type-count ratio and file-size ratio, and
 * that sum also sets its tier.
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
    /// Detects duplicate and similar families within the repository using similarity scoring.
    /// </summary>
    public class DuplicateFamilyDetector : DuplicateDetectorBase
    {
        /// <summary>
        /// Scans all families and identifies similar pairs based on weighted similarity scoring.
        /// </summary>
        public List<DuplicateMatchItem> FindDuplicates(List<FamilyItem> allFamilies, double threshold = 0.7)
        {
            var results = new List<DuplicateMatchItem>();
            // Fewer than two families cannot form a pair.
            if (allFamilies == null || allFamilies.Count < 2) return results;

            // Group by category first to avoid comparing complete dissimilar families (like doors with desks)
            var groupedByCategory = allFamilies.GroupBy(f => f.Category ?? S.Common_Unknown);
            foreach (var categoryGroup in groupedByCategory)
            {
                var families = categoryGroup.ToList();
                for (int i = 0; i < families.Count; i++)
                {
                    // Starting j after i scores each pair once, which gives n(n-1)/2 comparisons
                    // in a group of n.
                    for (int j = i + 1; j < families.Count; j++)
                    {
                        var famA = families[i];
                        var famB = families[j];

                        // Skip same family id or same file path
                        if (famA.FamilyId == famB.FamilyId || famA.FilePath == famB.FilePath)
                            continue;

                        var match = CalculateSimilarity(famA, famB, threshold);
                        if (match != null)
                        {
                            results.Add(match);
                        }
                    }
                }
            }

            // The sort is stable, so pairs with equal scores keep the order in which they were
            // found.
            return results.OrderByDescending(r => r.SimilarityScore).ToList();
        }

        private DuplicateMatchItem? CalculateSimilarity(FamilyItem a, FamilyItem b, double threshold)
        {
            var reasons = new List<string>();

            // 1. File Hash Exact Match
            if (!string.IsNullOrEmpty(a.FileHash) && !string.IsNullOrEmpty(b.FileHash) && a.FileHash == b.FileHash)
            {
                // Identical non-empty hashes return score 1.0 and the Exact tier at once. The
                // threshold and all other checks are skipped.
                reasons.Add(S.RF_Dup_Reason_Same_Hash);
                return new DuplicateMatchItem
                {
                    FamilyA = a,
                    FamilyB = b,
                    SimilarityScore = 1.0,
                    Tier = DuplicateMatchTier.Exact,
                    MatchReasons = reasons
                };
            }

            // 2. Name Similarity (normalized)
            string nameA = SimilarityEngine.NormalizeFamilyName(a.FamilyName);
            string nameB = SimilarityEngine.NormalizeFamilyName(b.FamilyName);
            double nameSim = SimilarityEngine.CalculateStringSimilarity(nameA, nameB);
            
            if (nameSim >= 0.85)
            {
                // A name reason is added only at 0.85 or more. The percentage is truncated, so
                // 0.876 shows as 87%.
                reasons.Add($"{S.RF_Dup_Reason_Similar_Name} {(int)(nameSim * 100)}%");
            }

            // 3. Category Match
            bool sameCategory = string.Equals(a.Category, b.Category, StringComparison.OrdinalIgnoreCase);
            // Pairs from one group normally have equal categories and earn the 0.2 weight. Here
            // two null categories also count as equal.
            if (sameCategory)
            {
                reasons.Add($"{S.RF_Dup_Reason_Same_Category} {a.Category}");
            }

            // 4. Type Count Difference
            double typeCountSim = 1.0;
            // If either type count is zero, the type ratio stays 1.0 and gives full credit. An
            // unknown file size, by contrast, leaves its ratio at 0.0 and earns nothing.
            if (a.TypeCount > 0 && b.TypeCount > 0)
            {
                int maxT = Math.Max(a.TypeCount, b.TypeCount);
                // This is the smaller count divided by the larger. For example, 4 and 5 types give
                // 0.8.
                typeCountSim = (double)Math.Min(a.TypeCount, b.TypeCount) / maxT;
                if (typeCountSim >= 0.9)
                {
                    reasons.Add($"{S.RF_Dup_Reason_Similar_Types} {a.TypeCount} {S.RF_Types_Word}");
                }
            }

            // 5. File Size Comparison
            double fileSizeSim = 0.0;
            if (a.FileSize > 0 && b.FileSize > 0)
            {
                long maxSize = Math.Max(a.FileSize, b.FileSize);
                fileSizeSim = (double)Math.Min(a.FileSize, b.FileSize) / maxSize;
                if (fileSizeSim >= 0.9)
                {
                    reasons.Add(S.RF_Dup_Reason_Similar_Size);
                }
            }

            // Final weighted scoring
            // Name weight: 50%, Category match: 20%, Type count: 15%, File size: 15%
            double totalScore = (nameSim * 0.5) + (sameCategory ? 0.2 : 0.0) + (typeCountSim * 0.15) + (fileSizeSim * 0.15);

            // Worked example: name similarity 0.8, the same category, equal type counts and sizes
            // of 80 and 100 give 0.4 + 0.2 + 0.15 + 0.12 = 0.87. That passes the default 0.7
            // threshold and lands in the Probable tier. Without name similarity the sum can reach
            // at most 0.5.
            if (totalScore >= threshold)
            {
                DuplicateMatchTier tier;
                // The tier is chosen from the unrounded total. Only the stored score is rounded to
                // two decimals.
                if (totalScore >= 0.95) tier = DuplicateMatchTier.Exact;
                else if (totalScore >= 0.80) tier = DuplicateMatchTier.Probable;
                else tier = DuplicateMatchTier.Possible;

                return new DuplicateMatchItem
                {
                    FamilyA = a,
                    FamilyB = b,
                    SimilarityScore = Math.Round(totalScore, 2),
                    Tier = tier,
                    MatchReasons = reasons
                };
            }

            // Below the threshold the pair is dropped, even if reasons were collected.
            return null;
        }
    }
}
