/*
 * Produces duplicate candidates and a keep recommendation for library families. DuplicateFinder
 * takes each category through three phases: shared file hash, shared first name token, then all
 * pairs if the category is small. One set shared across the phases records each unordered pair
 * once, and each pair gets whatever fingerprints the cache holds. PrimaryFamilySelector works on a
 * single group, scores every family and returns the highest scorer with the reasons it earned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalroLix;
using RalroLix.FamilyManager;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.Duplicates.Models;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Recommends the primary family in a duplicate group and explains why.
    /// </summary>
    public class PrimaryFamilySelector
    {
        public class SelectionResult
        {
            /// <summary>
            /// Null when the input list was null or empty; Rationale is then empty too.
            /// </summary>
            public FamilyItem? PrimaryFamily { get; set; }
            public List<string> Rationale { get; set; } = new List<string>();
        }

        /// <summary>
        /// With equal scores the stable descending sort keeps input order, so the earliest family
        /// in the list wins.
        /// </summary>
        public SelectionResult ChoosePrimary(List<FamilyItem> duplicates)
        {
            if (duplicates == null || duplicates.Count == 0)
                return new SelectionResult();

            if (duplicates.Count == 1)
                return new SelectionResult
                {
                    PrimaryFamily = duplicates[0],
                    Rationale = new List<string> { L10n.S.DuplicateRecSingle() }
                };

            // Score each candidate: higher health, more types, newer, from approved library
            int maxTypes = Math.Max(1, duplicates.Max(f => f.TypeCount));
            var newestDate = duplicates.Max(f => f.LastModified);

            var scored = duplicates.Select(f =>
            {
                double score = 0;
                var rationale = new List<string>();

                // Health adds up to 35 points at a score of 100; a reason is only recorded from 90
                // upward, so lower health still counts silently.
                score += f.HealthScore * 0.35;
                if (f.HealthScore >= 90) rationale.Add(L10n.S.DuplicateRecHealth(f.HealthScore));

                // Anything within a day of the newest family gets the full 30; older ones lose
                // half a point per day, e.g. 10 days older gives 25 and 60 or more days gives 0.
                if (f.LastModified >= newestDate.AddDays(-1))
                {
                    score += 30;
                    rationale.Add(L10n.S.DuplicateRecRecent(f.LastModified));
                }
                else
                {
                    double daysDiff = (newestDate - f.LastModified).TotalDays;
                    score += Math.Max(0, 30 - daysDiff * 0.5);
                }

                // Example: with maxTypes 8, a family with 4 types earns 10 points and no reason
                // entry.
                if (f.TypeCount == maxTypes)
                {
                    score += 20;
                    rationale.Add(L10n.S.DuplicateRecMostTypes(f.TypeCount));
                }
                else
                {
                    score += (double)f.TypeCount / maxTypes * 20;
                }

                string libName = f.LibraryName?.ToLowerInvariant() ?? "";
                // Case-insensitive substring match, so a library named "Office Standards" also
                // qualifies.
                if (libName.Contains("standard") || libName.Contains("approved") || libName.Contains("master"))
                {
                    score += 10;
                    rationale.Add(L10n.S.DuplicateRecApproved(f.LibraryName!));
                }

                if (f.IsLoadedInProject || f.UsageCount > 0)
                {
                    score += 5;
                    rationale.Add(L10n.S.DuplicateRecInUse(f.UsageCount));
                }

                return (Family: f, Score: score, Justifications: rationale);
            }).ToList();

            // Worked total: health 80 (28) plus newest (30) plus 4 of 8 types (10) gives 68,
            // before the library and use bonuses.
            var best = scored.OrderByDescending(s => s.Score).First();

            return new SelectionResult
            {
                PrimaryFamily = best.Family,
                Rationale = best.Justifications.Any() ? best.Justifications : new List<string> { L10n.S.DuplicateRecMostComprehensive() }
            };
        }
    }

    /// <summary>
    /// Finds candidate duplicate family pairs and attaches their cached fingerprints.
    /// </summary>
    public class DuplicateFinder
    {
        /// <summary>
        /// Fingerprint fields are null when the cache has no entry for that family id.
        /// </summary>
        public struct DuplicatePair
        {
            public FamilyItem First;
            public FamilyItem Second;
            public FamilyFingerprint? FirstFingerprint;
            public FamilyFingerprint? SecondFingerprint;
        }

        public List<DuplicatePair> FindDuplicates(
            List<FamilyItem> families,
            Dictionary<string, FamilyFingerprint> fingerprintCache)
        {
            var results = new List<DuplicatePair>();
            // Shared by all phases and categories, so a pair found by hash is not added again by
            // the name or exhaustive pass.
            var processedPairs = new HashSet<string>();

            if (families == null || families.Count < 2) return results;

            // Group by category first for faster comparison
            var categoryGroups = families.GroupBy(f => f.Category ?? L10n.S.Unknown());
            foreach (var group in categoryGroups)
            {
                var catFamilies = group.ToList();
                if (catFamilies.Count < 2) continue;

                // Hash-match phase
                var byHash = catFamilies.Where(f => !string.IsNullOrEmpty(f.FileHash)).GroupBy(f => f.FileHash);
                foreach (var hashGroup in byHash)
                {
                    var hashItems = hashGroup.ToList();
                    for (int i = 0; i < hashItems.Count; i++)
                        for (int j = i + 1; j < hashItems.Count; j++)
                            AnalyzePair(hashItems[i], hashItems[j], fingerprintCache, results, processedPairs);
                }

                // Fuzzy name matching — group by the first token of the normalized name
                var byPrefix = new Dictionary<string, List<FamilyItem>>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in catFamilies)
                {
                    fingerprintCache.TryGetValue(f.FamilyId, out var cachedFp);
                    var normalized = cachedFp?.NormalizedName ?? NameNormalizer.NormalizeName(f.FamilyName);
                    // Only the first space-separated token is used, so "door single flush" and
                    // "door double" share a group; a name with no tokens falls back to the whole
                    // normalized string.
                    string prefix = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? normalized;
                    if (!byPrefix.ContainsKey(prefix)) byPrefix[prefix] = new List<FamilyItem>();
                    byPrefix[prefix].Add(f);
                }

                foreach (var prefixGroup in byPrefix.Values)
                {
                    if (prefixGroup.Count < 2) continue;
                    for (int i = 0; i < prefixGroup.Count; i++)
                        for (int j = i + 1; j < prefixGroup.Count; j++)
                            AnalyzePair(prefixGroup[i], prefixGroup[j], fingerprintCache, results, processedPairs);
                }

                // Exhaustive pairwise comparison only for small categories
                if (catFamilies.Count <= 50)
                {
                    for (int i = 0; i < catFamilies.Count; i++)
                        for (int j = i + 1; j < catFamilies.Count; j++)
                            AnalyzePair(catFamilies[i], catFamilies[j], fingerprintCache, results, processedPairs);
                }
            }

            return results;
        }

        private void AnalyzePair(
            FamilyItem existing,
            FamilyItem incoming,
            Dictionary<string, FamilyFingerprint> cache,
            List<DuplicatePair> results,
            HashSet<string> processed)
        {
            // Skips self-pairs and two entries pointing at the same file.
            if (existing.FamilyId == incoming.FamilyId || existing.FilePath == incoming.FilePath) return;

            // Orders the ids so (A,B) and (B,A) give one key, e.g. ids "b7" and "a3" both give
            // "a3|b7".
            string orderedKey = string.CompareOrdinal(existing.FamilyId, incoming.FamilyId) < 0
                ? existing.FamilyId + "|" + incoming.FamilyId
                : incoming.FamilyId + "|" + existing.FamilyId;
            if (!processed.Add(orderedKey)) return;

            cache.TryGetValue(existing.FamilyId, out var existingFp);
            cache.TryGetValue(incoming.FamilyId, out var incomingFp);

            // First and Second keep the order the phase passed them in, not the key order.
            results.Add(new DuplicatePair
            {
                First = existing,
                Second = incoming,
                FirstFingerprint = existingFp,
                SecondFingerprint = incomingFp
            });
        }
    }
}
