/*
 * Rates how alike two families are by turning eight kinds of comparison result into scores between
 * 0 and 1, weighting them and summing them. The caller passes the two families plus per-type,
 * per-parameter, nested and material comparison lists that are already computed. The scorer only
 * counts statuses in those lists and reads a few fields of each family. Highlights are added in
 * factor order, except that a matching file hash is put first. The weights add up to 1.0, so the
 * weighted sum times 100 gives the 0–100 score that picks the tier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalroLix.FamilyManager.Compare.Models;
using RalroLix.FamilyManager.Models;
using Resources2;

namespace DimensionTools
{
    public class SimilarityScorer
    {
        /// <summary>
        /// Static and stateless. Any list may be null or empty, and an absent or empty list leaves
        /// its factor at 1.0 rather than 0.
        /// </summary>
        public static (int Score, SimilarityTier Level, List<SimilarityFactor> Factors, List<string> Highlights) ScoreSimilarity(
            FamilyItem a,
            FamilyItem b,
            List<TypeComparisonItem> c,
            List<ParameterComparisonItem> d,
            List<NestedFamilyComparisonItem> e,
            List<MaterialComparisonItem> f)
        {
            var factors = new List<SimilarityFactor>();
            var highlights = new List<string>();

            // 1. Category Similarity
            double categoryScore = 0.0;
            // The match ignores case and accepts nulls: two null categories count as equal and
            // score 1.0, while a null against a value scores 0.
            if (string.Equals(a?.Category, b?.Category, StringComparison.OrdinalIgnoreCase))
            {
                categoryScore = 1.0;
                highlights.Add(Messages.jqm() + a?.Category + Messages.fzg());
            }
            else
            {
                highlights.Add($"{Messages.kax()}{a?.Category}{Messages.jfe()}{b?.Category}{Messages.fzg()}");
            }
            factors.Add(new SimilarityFactor { Name = Messages.kay(), Weight = 0.1, Score = categoryScore, Description = Messages.kaz() });

            // 2. Type Similarity
            double typeScore = 1.0;
            int typeCount = c?.Count ?? 0;
            if (typeCount > 0)
            {
                // Equivalent types count as matches here, while the property, parameter, nested
                // and material factors accept only Identical. For example, 3 matching types out of
                // 4 gives 0.75.
                typeScore = (double)c.Count(t => t.Status == DiffStatus.Identical || t.Status == DiffStatus.Equivalent) / typeCount;
                int changedTypes = c.Count(t => t.Status == DiffStatus.Modified);
                int removedTypes = c.Count(t => t.Status == DiffStatus.Removed);

                if (changedTypes == 0 && removedTypes == 0)
                {
                    highlights.Add($"{Messages.kba()}{typeCount}{Messages.kbb()}");
                }
                else
                {
                    if (changedTypes > 0) highlights.Add($"{Messages.kbc()}{changedTypes}{Messages.kbd()}");
                    if (removedTypes > 0) highlights.Add($"{Messages.jlm()}{removedTypes}{Messages.kbe()}");
                }
            }
            factors.Add(new SimilarityFactor { Name = Messages.kbf(), Weight = 0.25, Score = typeScore, Description = Messages.kbg() });

            // 3. Type Properties Similarity
            double propertyScore = 1.0;
            // A null list gives a null count, which compares false, so the factor stays 1.0. Types
            // with empty property lists add nothing to either total.
            if (c?.Count(t => t.Properties != null && t.Properties.Count > 0) > 0)
            {
                int totalProperties = 0;
                int matchingProperties = 0;
                foreach (var type in c.Where(t => t.Properties != null))
                {
                    totalProperties += type.Properties.Count;
                    matchingProperties += type.Properties.Count(prop => prop.Status == DiffStatus.Identical);
                }
                if (totalProperties > 0)
                {
                    propertyScore = (double)matchingProperties / totalProperties;
                    int differingProperties = totalProperties - matchingProperties;
                    if (differingProperties > 0) highlights.Add($"{Messages.jfn()}{differingProperties}{Messages.kbh()}");
                    else highlights.Add(Messages.kbi());
                }
            }
            factors.Add(new SimilarityFactor { Name = Messages.kbj(), Weight = 0.2, Score = propertyScore, Description = Messages.kbk() });

            // 4. Parameter Similarity
            double pScore = 1.0;
            int pCount = d?.Count ?? 0;
            if (pCount > 0)
            {
                pScore = (double)d.Count(p => p.Status == DiffStatus.Identical) / pCount;
                int sCount = d.Count(p => p.Status == DiffStatus.Modified);
                int missCount = d.Count(p => p.Status == DiffStatus.Removed);
                if (sCount == 0 && missCount == 0) highlights.Add($"{Messages.jqn()}{pCount}{Messages.kbl()}");
                else
                {
                    // Shows the rounded percentage of identical parameters: 7 of 9 gives 77.8,
                    // shown as 78.
                    highlights.Add($"{Messages.jfp()}{Math.Round(pScore * 100)}{Messages.kbm()}");
                    if (sCount > 0) highlights.Add($"{Messages.kbc()}{sCount}{Messages.kbn()}");
                    if (missCount > 0) highlights.Add($"{Messages.jlm()}{missCount}{Messages.kbo()}");
                }
            }
            factors.Add(new SimilarityFactor { Name = Messages.kbp(), Weight = 0.15, Score = pScore, Description = Messages.kbq() });

            // 5. Nested Family Similarity
            double neScore = 1.0;
            if (e?.Count > 0)
            {
                neScore = (double)e.Count(n => n.Status == DiffStatus.Identical) / e.Count;
                // Every status other than Identical counts as a difference, so this is the list
                // size minus the identical count.
                int neC = e.Count(n => n.Status != DiffStatus.Identical);
                if (neC > 0) highlights.Add($"{Messages.jfn()}{neC}{Messages.kbr()}");
                else highlights.Add(Messages.kbs());
            }
            else highlights.Add(Messages.kbt());
            factors.Add(new SimilarityFactor { Name = Messages.kbu(), Weight = 0.1, Score = neScore, Description = Messages.kbv() });

            // 6. Material Similarity
            double mScore = 1.0;
            if (f?.Count > 0)
            {
                mScore = (double)f.Count(m => m.Status == DiffStatus.Identical) / f.Count;
                int mc = f.Count(m => m.Status != DiffStatus.Identical);
                // A difference count is added only when there are differences; unlike the nested
                // factor, a full match or an empty list adds no highlight.
                if (mc > 0) highlights.Add($"{Messages.jfn()}{mc}{Messages.kbw()}");
            }
            factors.Add(new SimilarityFactor { Name = Messages.kbx(), Weight = 0.05, Score = mScore, Description = Messages.kby() });

            // 7. Version Similarity
            double vScore = 1.0;
            // If either family is null, the version factor stays at 1.0.
            if (a != null && b != null)
            {
                if (!string.Equals(a.RevitVersion, b.RevitVersion, StringComparison.OrdinalIgnoreCase))
                {
                    vScore -= 0.3;
                    highlights.Add($"{Messages.kbz()}{a.RevitVersion}{Messages.jfe()}{b.RevitVersion}{Messages.fzg()}");
                }
                // Sizes are penalised when the smaller is under 70% of the larger, so 600 against
                // 1000 gives 0.6. With both penalties the score is 0.4, so the clamp that follows
                // leaves it unchanged.
                if (a.FileSize > 0 && b.FileSize > 0 && (double)Math.Min(a.FileSize, b.FileSize) / Math.Max(a.FileSize, b.FileSize) < 0.7)
                {
                    vScore -= 0.3;
                }
            }
            vScore = Math.Max(0, vScore);
            factors.Add(new SimilarityFactor { Name = Messages.kca(), Weight = 0.05, Score = vScore, Description = Messages.kcb() });

            // 8. File Hash Similarity
            double hashScore = 1.0;
            // Different hashes still score 0.8, so this factor costs at most 2 points. A missing
            // hash on either side counts as 1.0.
            if (a != null && b != null && !string.IsNullOrEmpty(a.FileHash) && !string.IsNullOrEmpty(b.FileHash))
            {
                if (string.Equals(a.FileHash, b.FileHash, StringComparison.OrdinalIgnoreCase))
                {
                    hashScore = 1.0;
                    // Inserted at index 0 so that an exact hash match leads the highlights.
                    highlights.Insert(0, Messages.jql());
                }
                else hashScore = 0.8;
            }
            factors.Add(new SimilarityFactor { Name = Messages.kcc(), Weight = 0.1, Score = hashScore, Description = Messages.kcd() });

            // The weights total 1.0, so the sum lies in 0–1. If every factor is 1.0 except types
            // at 0.75, the sum is 0.9375, which rounds to 94.
            int totalScore = (int)Math.Round(factors.Sum(factor => factor.Weight * factor.Score) * 100);
            totalScore = Math.Max(0, Math.Min(100, totalScore));

            SimilarityTier tier;
            // The thresholds are inclusive lower bounds: 94 is VeryHigh, 95 and above is
            // Identical, and below 50 is Low.
            if (totalScore >= 95) tier = SimilarityTier.Identical;
            else if (totalScore >= 85) tier = SimilarityTier.VeryHigh;
            else if (totalScore >= 70) tier = SimilarityTier.High;
            else if (totalScore >= 50) tier = SimilarityTier.Medium;
            else tier = SimilarityTier.Low;

            return (totalScore, tier, factors, highlights);
        }
    }
}
