/*
 * Scores how likely two families are duplicates and explains the score. An identical non-empty
 * file hash short-circuits to a score of 1.0 and the Exact tier. Otherwise five factors are
 * computed, each adding a readable reason or difference, and then combined with weights of 0.30
 * for name, 0.25 for type, 0.20 for parameters, 0.15 for category and 0.10 for file size. The
 * total is rounded to two decimals and mapped to a tier. Name, type and parameter scores come from
 * NameNormalizer, TypeSimilarity and ParameterSimilarity, with the type and parameter lists passed
 * through together with the counts from each FamilyItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalroLix;
using RalroLix.FamilyManager;
using RalroLix.FamilyManager.Duplicates;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.Duplicates.Models;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Calculate similarity between two family items with a comprehensive breakdown of reasons.
    /// </summary>
    public class DuplicateComparer
    {
        /// <summary>
        /// Calculate similarity between family A and family B.
        /// </summary>
        /// <param name="a">Family A</param>
        /// <param name="b">Family B</param>
        /// <param name="fpA">Fingerprint of family A (optional)</param>
        /// <param name="fpB">Fingerprint of family B (optional)</param>
        /// <param name="typesA">All types of family A</param>
        /// <param name="typesB">All types of family B</param>
        /// <param name="paramsA">All parameters of family A</param>
        /// <param name="paramsB">All parameters of family B</param>
        /// <returns>Result object reporting the score, tier, and breakdown</returns>
        public ComparisonResult Compare(
            FamilyItem a,
            FamilyItem b,
            FamilyFingerprint fpA = null,
            FamilyFingerprint fpB = null,
            List<FamilyTypeItem> typesA = null,
            List<FamilyTypeItem> typesB = null,
            List<FamilyParameterItem> paramsA = null,
            List<FamilyParameterItem> paramsB = null)
        {
            // Null input gives a null result rather than a zero score, so callers must check for
            // it.
            if (a == null || b == null) return null;

            var factors = new DuplicateFactorBreakdown();
            var reasons = new List<string>();
            var diffs = new List<string>();

            // 1. Check Exact Match (File Hash)
            if (!string.IsNullOrEmpty(a.FileHash) && !string.IsNullOrEmpty(b.FileHash) && a.FileHash == b.FileHash)
            {
                // Both hashes must be non-empty, so two families without a hash never count as
                // identical. Every factor is forced to 1.0, and no differences are reported.
                factors.IsExactFileHashMatch = true;
                factors.NameSimilarity = 1.0;
                factors.TypeSimilarity = 1.0;
                factors.ParameterSimilarity = 1.0;
                factors.CategoryMatch = 1.0;
                factors.FileSizeSimilarity = 1.0;

                reasons.Add(AppConstants.DupIdenticalFileHash);
                reasons.Add(AppConstants.DupSameCategoryPrefix + a.Category + AppConstants.DupCategorySuffix);
                reasons.Add(AppConstants.DupStructFingerPrefix + a.TypeCount + AppConstants.DupExactTypeSignMatch);

                return new ComparisonResult
                {
                    FamilyA = a,
                    FamilyB = b,
                    Score = 1.0,
                    Tier = DuplicateClassificationTier.Exact,
                    Factors = factors,
                    Reasons = reasons,
                    Differences = diffs
                };
            }

            // 2. Factor 1: Category Compatibility (Weight: 15%)
            bool catMatch = string.Equals(a.Category, b.Category, StringComparison.OrdinalIgnoreCase);
            // The comparison ignores case, and two null categories also count as a match because
            // string.Equals treats null as equal to null.
            factors.CategoryMatch = catMatch ? 1.0 : 0.0;
            if (catMatch)
                reasons.Add(AppConstants.DupSameCategoryPrefix + a.Category + AppConstants.DupCategorySuffix);
            else
                diffs.Add(AppConstants.DupDifferentCategoryPrefix + a.Category + " vs " + b.Category);

            // 3. Factor 2: Name/Title Similarity (Weight: 30%)
            double nameSim = NameNormalizer.NameSimilarity(a.FamilyName, b.FamilyName);
            factors.NameSimilarity = nameSim;
            // Percentages in the reason text are truncated, not rounded, so 0.879 shows as 87.
            // Below 0.65 the names are reported as a difference instead.
            if (nameSim >= 0.85)
            {
                reasons.Add(AppConstants.DupSimilarNames + (int)(nameSim * 100) + AppConstants.DupHighSimilarityQuestionMark);
            }
            else if (nameSim >= 0.65)
            {
                reasons.Add(AppConstants.DupModerateNameMatch + (int)(nameSim * 100) + AppConstants.DupHighSimilarityQuestionMark);
            }
            else
            {
                diffs.Add(AppConstants.DupFamilyNamesDiffer + a.FamilyName + " and " + b.FamilyName + ".");
            }

            // 4. Factor 3: Type Signature (Weight: 25%)
            double typeSim = TypeSimilarity.ComputeScore(typesA, typesB, a.TypeCount, b.TypeCount);
            factors.TypeSimilarity = typeSim;
            // From 0.6 up to 0.9, the overlap is reported both as a reason and, with the two type
            // counts, as a difference.
            if (typeSim >= 0.9)
            {
                reasons.Add(AppConstants.DupMatchingTypeStructure + (int)(typeSim * 100) + AppConstants.DupHighSimilaritySuffix);
            }
            else if (typeSim >= 0.6)
            {
                reasons.Add(AppConstants.DupPartialTypeOverlap + (int)(typeSim * 100) + AppConstants.DupHighSimilarityQuestionMark);
                diffs.Add(AppConstants.DupTypeSignatureVaryTypeCounts + a.TypeCount + " vs " + b.TypeCount + " types.");
            }
            else
            {
                diffs.Add(AppConstants.DupTypeSignatureVaryPrefix + a.TypeCount + " vs " + b.TypeCount + " types.");
            }

            // 5. Factor 4: Parameter Signature (Weight: 20%)
            double paramSim = ParameterSimilarity.ComputeScore(paramsA, paramsB, a.ParameterCount, b.ParameterCount);
            factors.ParameterSimilarity = paramSim;
            // Parameter similarity at or below 0.4 adds neither a reason nor a difference; only
            // the weighted score reflects it.
            if (paramSim >= 0.85)
            {
                reasons.Add(AppConstants.DupIdenticalParameterStructure + (int)(paramSim * 100) + AppConstants.DupHighSimilaritySuffix);
            }
            else if (paramSim > 0.4)
            {
                reasons.Add(AppConstants.DupPartialParameterMatch + (int)(paramSim * 100) + AppConstants.DupHighSimilarityQuestionMark);
            }

            // 6. Factor 5: File Size Similarity (Weight: 10%)
            double fileSizeSim = 1.0;
            // The factor is the ratio of the smaller size to the larger, so 900 KB against 1,000
            // KB gives 0.9, which still counts as aligned. The threshold is tested on the
            // unrounded ratio, while the stored factor keeps three decimals.
            if (a.FileSize > 0 && b.FileSize > 0)
            {
                long min = Math.Min(a.FileSize, b.FileSize);
                long max = Math.Max(a.FileSize, b.FileSize);
                fileSizeSim = (double)min / max;
                factors.FileSizeSimilarity = Math.Round(fileSizeSim, 3);
                if (fileSizeSim >= 0.90)
                {
                    reasons.Add(AppConstants.DupAlignedFamilyFileSizes);
                }
                else
                {
                    diffs.Add(AppConstants.DupFileSizeDifferenceSuffix + FormatSize(a.FileSize) + " vs " + FormatSize(b.FileSize));
                }
            }
            else
            {
                // This contributes 0.08 to the total whenever either size is zero or below.
                factors.FileSizeSimilarity = 0.8; // Default neutral score if size is not loaded
            }

            // Other Minor details
            if (!factors.IsExactFileHashMatch && !string.IsNullOrEmpty(a.FileHash) && !string.IsNullOrEmpty(b.FileHash))
            {
                diffs.Add(AppConstants.DupDifferentFileHashesBinaryNotEqual);
            }
            // Reported only when both versions are known and differ; it has no effect on the
            // score.
            if (!string.IsNullOrEmpty(a.RevitVersion) && !string.IsNullOrEmpty(b.RevitVersion) && a.RevitVersion != b.RevitVersion)
            {
                diffs.Add(AppConstants.DupRevitVersionEnvironmentPrefix + a.RevitVersion + " and " + b.RevitVersion);
            }

            // 7. Compute Weighted Total Score
            double rawScore = (factors.NameSimilarity * 0.30)
                            + (factors.TypeSimilarity * 0.25)
                            + (factors.ParameterSimilarity * 0.20)
                            + (factors.CategoryMatch * 0.15)
                            + (factors.FileSizeSimilarity * 0.10);

            // Worked example: name 0.9, type 1.0, parameters 0.9, category 1.0 and size 0.8 give
            // 0.27 + 0.25 + 0.18 + 0.15 + 0.08 = 0.93, which lands in Strong. Rounding happens
            // before the tier test, so a raw 0.846 becomes 0.85 and also counts as Strong.
            rawScore = Math.Round(rawScore, 2);

            // 8. Determine Classification Tier
            DuplicateClassificationTier tier;
            // Scores of 0.95 and above are Exact, 0.85 and above are Strong, and everything else
            // is Possible; every pair gets a tier, however low its score.
            if (rawScore >= 0.95 || factors.IsExactFileHashMatch)
            {
                tier = DuplicateClassificationTier.Exact;
            }
            else if (rawScore >= 0.85)
            {
                tier = DuplicateClassificationTier.Strong;
            }
            else
            {
                tier = DuplicateClassificationTier.Possible;
            }

            return new ComparisonResult
            {
                FamilyA = a,
                FamilyB = b,
                Score = rawScore,
                Tier = tier,
                Factors = factors,
                Reasons = reasons,
                Differences = diffs
            };
        }

        private static string FormatSize(long size)
        {
            // Sizes use binary units: below 1,048,576 bytes the size is shown in KB, for example
            // 512,000 bytes as 500 KB, and otherwise in MB.
            if (size < 1024 * 1024)
                return (size / 1024.0).ToString(AppConstants.FormatKb);
            return (size / (1024.0 * 1024.0)).ToString(AppConstants.FormatMb);
        }

        /// <summary>
        /// Result of comparing two families.
        /// </summary>
        public class ComparisonResult
        {
            /// <summary>
            /// FamilyA and FamilyB hold the same objects that were passed to Compare.
            /// </summary>
            public FamilyItem FamilyA { get; set; }

            public FamilyItem FamilyB { get; set; }

            /// <summary>
            /// The score is rounded to two decimals, except for an identical file hash, where it is
            /// exactly 1.0.
            /// </summary>
            public double Score { get; set; }

            public DuplicateClassificationTier Tier { get; set; }

            public DuplicateFactorBreakdown Factors { get; set; }

            /// <summary>
            /// Both lists start empty, so a result built without setting them still has non-null
            /// lists.
            /// </summary>
            public List<string> Reasons { get; set; } = new List<string>();

            public List<string> Differences { get; set; } = new List<string>();
        }
    }
}
