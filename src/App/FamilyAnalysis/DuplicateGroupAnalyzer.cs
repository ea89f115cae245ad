/*
 * Clusters the compared pairs by joining each pair's two ids in a union-find, then turns every
 * cluster with at least two known items into a DuplicateGroup. For each cluster it averages the
 * pair scores and picks a tier from that average. It then asks the primary selector for a main
 * item and scores each member against it. The groups come back ordered by average similarity, then
 * by member count.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.Duplicates.Models;

namespace App.FamilyAnalysis
{
    public class DuplicateGroupAnalyzer
    {
        /// <summary>
        /// Chooses each cluster's main item and supplies the rationale lists stored on the primary
        /// member and on the group.
        /// </summary>
        private readonly PrimaryFamilySelector classifier = new PrimaryFamilySelector();

        public List<DuplicateGroup> FindDuplicateGroups(
            List<DuplicateComparer.ComparisonResult> validPairs,
            Dictionary<string, FamilyItem> familyLookup)
        {
            var syncGroups = new List<DuplicateGroup>();
            if (validPairs == null || validPairs.Count == 0) return syncGroups;

            // 1. 根据并查集构建聚类簇
            var parent = new Dictionary<string, string>();
            Func<string, string> find = null;
            find = x =>
            {
                if (!parent.ContainsKey(x)) parent[x] = x;
                if (parent[x] == x) return x;
                // Unseen ids become their own root, and path compression re-points every id on the
                // walk straight at the root, so later lookups stay short.
                return parent[x] = find(parent[x]);
            };
            Action<string, string> union = (a, b) =>
            {
                var rootA = find(a);
                var rootB = find(b);
                // A's root is hung under B's root. Pairs (A,B), (B,C) and (D,E) leave roots C and
                // E, which gives the clusters {A,B,C} and {D,E}.
                if (rootA != rootB) parent[rootA] = rootB;
            };

            foreach (var pair in validPairs)
            {
                union(pair.FamilyA.FamilyId, pair.FamilyB.FamilyId);
            }

            var clusters = new Dictionary<string, HashSet<string>>();
            // This loop runs only after all unions, so find returns each id's final root and both
            // ends of a pair land in the same set.
            foreach (var pair in validPairs)
            {
                var root = find(pair.FamilyA.FamilyId);
                if (!clusters.ContainsKey(root))
                    clusters[root] = new HashSet<string>();
                clusters[root].Add(pair.FamilyA.FamilyId);
                clusters[root].Add(pair.FamilyB.FamilyId);
            }

            // 2. 从每个簇中构建分析组
            foreach (var clusterMemberIds in clusters.Values)
            {
                // A pair that names the same id on both sides yields a one-member set, which is
                // skipped.
                if (clusterMemberIds.Count < 2) continue;

                var clusterFamilies = clusterMemberIds
                    .Where(id => familyLookup.ContainsKey(id))
                    .Select(id => familyLookup[id])
                    .ToList();

                // Ids absent from familyLookup are dropped, and if fewer than two remain the
                // cluster gives no group. Pairs with those ids still count in the average below.
                if (clusterFamilies.Count < 2) continue;

                // 分别处理簇中每对的分数
                var familiesPairs = validPairs
                    .Where(p => clusterMemberIds.Contains(p.FamilyA.FamilyId) && clusterMemberIds.Contains(p.FamilyB.FamilyId))
                    .ToList();

                // Example: pair scores 0.90 and 0.82 average 0.86, which the tiers below place in
                // Strong.
                double avgScore = familiesPairs.Count > 0 ? familiesPairs.Average(p => p.Score) : 0.85;
                avgScore = Math.Round(avgScore, 2);

                DuplicateClassificationTier tier;
                // A single pair already graded Exact lifts the whole cluster to Exact, whatever
                // the average.
                if (avgScore >= 0.95 || familiesPairs.Any(p => p.Tier == DuplicateClassificationTier.Exact))
                {
                    tier = DuplicateClassificationTier.Exact;
                }
                else if (avgScore >= 0.85)
                {
                    tier = DuplicateClassificationTier.Strong;
                }
                else
                {
                    tier = DuplicateClassificationTier.Possible;
                }

                // 自动挑选主族
                var primarySelection = classifier.ChoosePrimary(clusterFamilies);
                var bestPrimary = primarySelection.PrimaryFamily;

                // Members are listed primary first, then by score with the primary, highest first.
                var memberList = clusterFamilies.Select(f =>
                {
                    bool isPrim = f.FamilyId == bestPrimary.FamilyId;
                    // Only a direct pair with the primary counts. A member that was compared only
                    // with other members takes the cluster average and a generic reason.
                    var pair = familiesPairs.FirstOrDefault(p => (p.FamilyA.FamilyId == f.FamilyId && p.FamilyB.FamilyId == bestPrimary.FamilyId) ||
                                                               (p.FamilyB.FamilyId == f.FamilyId && p.FamilyA.FamilyId == bestPrimary.FamilyId));

                    return new DuplicateGroupMember
                    {
                        Family = f,
                        IsSuggestedPrimary = isPrim,
                        ScoreWithPrimary = isPrim ? 1.0 : (pair?.Score ?? avgScore),
                        ReasonsWithPrimary = pair?.Reasons ?? new List<string> { "Base structure overlap" },
                        PrimarySelectionJustifications = isPrim ? primarySelection.Rationale : new List<string>()
                    };
                })
                .OrderByDescending(m => m.IsSuggestedPrimary)
                .ThenByDescending(m => m.ScoreWithPrimary)
                .ToList();

                // The factor breakdown comes from the first matching pair only and is not averaged
                // over the cluster.
                var facts = familiesPairs.FirstOrDefault()?.Factors ?? new DuplicateFactorBreakdown();
                // Reasons and differences from all pairs are deduplicated and capped at six and
                // five entries.
                var allReasons = familiesPairs.SelectMany(p => p.Reasons).Distinct().Take(6).ToList();
                var allDiffs = familiesPairs.SelectMany(p => p.Differences).Distinct().Take(5).ToList();

                string cleanName = NameNormalizer.NormalizeName(bestPrimary.FamilyName);
                if (string.IsNullOrWhiteSpace(cleanName)) cleanName = bestPrimary.FamilyName;
                // ToTitleCase follows the current culture and leaves words already in all capitals
                // unchanged.
                string title = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(cleanName);

                // A three-member cluster titled Door Panel is named "Door Panel Cluster (3)", and
                // a missing category becomes Generic Models.
                syncGroups.Add(new DuplicateGroup
                {
                    // The id comes from the members' ids, so a rescan that finds the same group
                    // gives the same id and SaveGroups keeps its ignore decision.
                    GroupId = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(
                        string.Join("|", clusterFamilies.Select(f => f.FamilyId).OrderBy(id => id, StringComparer.Ordinal))))).ToString("N"),
                    GroupName = $"{title} Cluster ({clusterFamilies.Count})",
                    Category = bestPrimary.Category ?? "Generic Models",
                    AverageSimilarity = avgScore,
                    Tier = tier,
                    SuggestedPrimaryId = bestPrimary.FamilyId,
                    Members = memberList,
                    Factors = facts,
                    SharedReasons = allReasons,
                    Differences = allDiffs,
                    PrimaryRationale = primarySelection.Rationale,
                    IsIgnored = false,
                    AnalyzedAt = DateTime.Now
                });
            }

            // Ties in similarity go to the group with more members.
            return syncGroups.OrderByDescending(g => g.AverageSimilarity).ThenByDescending(g => g.FamilyCount).ToList();
        }
    }
}
