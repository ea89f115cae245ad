/*
 * Builds a structured side-by-side comparison of two families from their header facts, type and
 * parameter lists and optional health results. CompareFamilies first replaces null lists, then
 * runs seven independent comparisons that each return their own list. It passes the type,
 * parameter, nested and material lists to SimilarityScorer, tallies change counters from those
 * same four lists, and finally flattens every list into one combined difference list. The class
 * has no fields, so calls share no state. The only required order is inside CompareFamilies: the
 * scorer, the counters and the flattening all read lists that must already be filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalroLix.FamilyManager.Compare.Models;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.Health.Models;

namespace DimensionTools
{
    /// <summary>
    /// 族管理对比引擎
    /// 负责两个族的多维度对比分析，输出结构化对比结果
    /// </summary>
    public class FamilyCompareService
    {
        /// <summary>
        /// 执行两个族的完整对比
        /// </summary>
        /// <param name="a">族A（基准）</param>
        /// <param name="b">族B（对比）</param>
        /// <param name="typesA">族A的类型列表</param>
        /// <param name="typesB">族B的类型列表</param>
        /// <param name="paramsA">族A的参数列表</param>
        /// <param name="paramsB">族B的参数列表</param>
        /// <param name="healthA">族A的健康检查结果（可选）</param>
        /// <param name="healthB">族B的健康检查结果（可选）</param>
        /// <returns>对比结果</returns>
        public FamilyCompareResultV2 CompareFamilies(
            FamilyItem a,
            FamilyItem b,
            List<FamilyTypeItem> typesA,
            List<FamilyTypeItem> typesB,
            List<FamilyParameterItem> paramsA,
            List<FamilyParameterItem> paramsB,
            FamilyHealthResult healthA = null,
            FamilyHealthResult healthB = null)
        {
            // 初始化结果对象
            FamilyCompareResultV2 result = new FamilyCompareResultV2
            {
                FamilyA = a,
                FamilyB = b,
                HealthResultA = healthA,
                HealthResultB = healthB
            };

            // 确保列表不为null
            typesA = typesA ?? a?.Types ?? new List<FamilyTypeItem>();
            // Each list falls back from the argument to the item's own list, then to an empty
            // list. This lets every comparer below iterate without null checks, even when a or b
            // itself is null.
            typesB = typesB ?? b?.Types ?? new List<FamilyTypeItem>();
            paramsA = paramsA ?? a?.Parameters ?? new List<FamilyParameterItem>();
            paramsB = paramsB ?? b?.Parameters ?? new List<FamilyParameterItem>();

            // 执行七类对比分析
            result.OverviewDiffs = CompareOverview(a, b, healthA, healthB);
            // Types are compared by their own parameter values; the parameter lists stand in for a
            // type that has none stored, so they are passed in alongside the type lists.
            result.TypeDiffs = CompareTypes(typesA, typesB, paramsA, paramsB);
            result.ParameterDiffs = CompareParameters(paramsA, paramsB);
            // Nested families are compared only by the item counts, not by any list of names.
            result.NestedDiffs = CompareNestedFamilies(a, b);
            // Materials come from the parameter lists, filtered by a keyword, rather than from a
            // separate material source.
            result.MaterialDiffs = CompareMaterials(paramsA, paramsB);
            result.FileMetadataDiffs = CompareFileMetadata(a, b);
            // Returns an empty list when both health results are null, so no health rows reach the
            // combined list in that case.
            result.HealthDiffs = CompareHealth(healthA, healthB);

            // 计算相似度评估（使用相似度评估服务）
            var similarityResult = SimilarityScorer.ScoreSimilarity(
                a, b, result.TypeDiffs, result.ParameterDiffs, result.NestedDiffs, result.MaterialDiffs);
            // The scorer returns a tuple: Item1 is the score, Item2 the tier, Item3 the factors
            // and Item4 the readable reasons. The assignments below depend on that order.
            result.OverallSimilarityScore = similarityResult.Item1;
            result.SimilarityTier = similarityResult.Item2;
            result.SimilarityFactors = similarityResult.Item3;
            result.ExplainableReasons = similarityResult.Item4;

            // 统计计数器
            CompareSummaryCounters counters = new CompareSummaryCounters();
            // Any type that is added, removed or changed also counts as a major change. Unchanged
            // types only raise UnchangedCount.
            foreach (TypeComparisonItem td in result.TypeDiffs)
            {
                if (td.Status == DiffStatus.Added)
                {
                    counters.AddedCount++;
                    counters.MajorCount++;
                }
                else if (td.Status == DiffStatus.Removed)
                {
                    counters.RemovedCount++;
                    counters.MajorCount++;
                }
                else if (td.Status == DiffStatus.Changed)
                {
                    counters.ChangedCount++;
                    counters.MajorCount++;
                }
                else
                {
                    counters.UnchangedCount++;
                }
            }

            // Parameter changes raise the added, removed or changed totals but never MajorCount.
            foreach (ParameterComparisonItem pd in result.ParameterDiffs)
            {
                if (pd.Status == DiffStatus.Added)
                {
                    counters.AddedCount++;
                }
                else if (pd.Status == DiffStatus.Removed)
                {
                    counters.RemovedCount++;
                }
                else if (pd.Status == DiffStatus.Changed)
                {
                    counters.ChangedCount++;
                }
                else
                {
                    counters.UnchangedCount++;
                }
            }

            // Nested-family rows count as major in the same way as type rows. At most one nested
            // row exists, so this adds at most one to the totals.
            foreach (NestedFamilyComparisonItem nd in result.NestedDiffs)
            {
                if (nd.Status == DiffStatus.Added)
                {
                    counters.AddedCount++;
                    counters.MajorCount++;
                }
                else if (nd.Status == DiffStatus.Removed)
                {
                    counters.RemovedCount++;
                    counters.MajorCount++;
                }
                else if (nd.Status == DiffStatus.Changed)
                {
                    counters.ChangedCount++;
                    counters.MajorCount++;
                }
                else
                {
                    counters.UnchangedCount++;
                }
            }

            // Material changes, like parameter changes, do not count as major.
            foreach (MaterialComparisonItem md in result.MaterialDiffs)
            {
                if (md.Status == DiffStatus.Added)
                {
                    counters.AddedCount++;
                }
                else if (md.Status == DiffStatus.Removed)
                {
                    counters.RemovedCount++;
                }
                else if (md.Status == DiffStatus.Changed)
                {
                    counters.ChangedCount++;
                }
                else
                {
                    counters.UnchangedCount++;
                }
            }

            // Overview, file-metadata and health rows are not counted. For example, one added type
            // plus two changed parameters gives Added 1, Changed 2 and Major 1, whatever the
            // header rows show.
            result.Counters = counters;
            // Must run after every category list above is assigned, because it reads all of them
            // from result.
            result.AllDifferences = BuildAllDifferences(result);
            return result;
        }

        #region 私有方法

        /// <summary>
        /// 对比总览信息
        /// </summary>
        private List<FamilyDifferenceItem> CompareOverview(
            FamilyItem a, FamilyItem b, FamilyHealthResult healthA, FamilyHealthResult healthB)
        {
            // Returns one row per header fact in a fixed order: category, type count, parameter
            // count, nested count, version and file size. A row is added even when both sides
            // match.
            List<FamilyDifferenceItem> items = new List<FamilyDifferenceItem>();

            // 族名
            bool nameEqual = string.Equals(a?.Category, b?.Category, StringComparison.OrdinalIgnoreCase);
            // This row compares the Category values case-insensitively. Two null categories count
            // as equal. A null on only one side counts as Changed with High priority, and the null
            // side is shown with a placeholder message.
            items.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.FamilyHeader,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_724(),
                ValueA = a?.Category ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_725(),
                ValueB = b?.Category ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_725(),
                Status = nameEqual ? DiffStatus.Unchanged : DiffStatus.Changed,
                Priority = nameEqual ? DiffPriority.Low : DiffPriority.High,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_726()
            });

            // 类型数量
            int typeCountA = a?.TypeCount ?? 0;
            int typeCountB = b?.TypeCount ?? 0;
            // Count rows use a direction: more types in B gives Added and fewer gives Removed. For
            // example, A with 3 types and B with 5 gives Added, Medium priority, and a Details
            // text built around the difference 2.
            DiffStatus typeCountStatus = typeCountA == typeCountB ? DiffStatus.Unchanged :
                (typeCountB > typeCountA ? DiffStatus.Added : DiffStatus.Removed);
            items.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.FamilyHeader,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_727(),
                ValueA = typeCountA.ToString(),
                ValueB = typeCountB.ToString(),
                Status = typeCountStatus,
                Priority = typeCountA == typeCountB ? DiffPriority.Low : DiffPriority.Medium,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_728(),
                Details = typeCountA == typeCountB ? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_729() :
                    (typeCountB > typeCountA ? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_730() + (typeCountB - typeCountA) + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_731() : Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732() + (typeCountA - typeCountB) + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_731())
            });

            // 参数数量
            int paramCountA = a?.ParameterCount ?? 0;
            int paramCountB = b?.ParameterCount ?? 0;
            // Same rule as for type counts: for example, 12 parameters in A and 9 in B gives
            // Removed, with Details built around 3.
            DiffStatus paramCountStatus = paramCountA == paramCountB ? DiffStatus.Unchanged :
                (paramCountB > paramCountA ? DiffStatus.Added : DiffStatus.Removed);
            items.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.FamilyHeader,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_733(),
                ValueA = paramCountA.ToString(),
                ValueB = paramCountB.ToString(),
                Status = paramCountStatus,
                Priority = paramCountA == paramCountB ? DiffPriority.Low : DiffPriority.Medium,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_734(),
                Details = paramCountA == paramCountB ? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_729() :
                    (paramCountB > paramCountA ? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_730() + (paramCountB - paramCountA) + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_735() : Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732() + (paramCountA - paramCountB) + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_735())
            });

            // 嵌套族数量
            int nestedCountA = a?.NestedFamilyCount ?? 0;
            int nestedCountB = b?.NestedFamilyCount ?? 0;
            // Unlike the type and parameter counts, a different nested count is marked Changed
            // rather than Added or Removed.
            items.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.FamilyHeader,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_736(),
                ValueA = nestedCountA.ToString(),
                ValueB = nestedCountB.ToString(),
                Status = nestedCountA == nestedCountB ? DiffStatus.Unchanged : DiffStatus.Changed,
                Priority = nestedCountA == nestedCountB ? DiffPriority.Low : DiffPriority.Medium,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_737()
            });

            // Revit版本
            bool versionEqual = string.Equals(a?.RevitVersion, b?.RevitVersion, StringComparison.OrdinalIgnoreCase);
            // Versions are compared case-insensitively. A null or empty version is shown with a
            // placeholder, and any other version is shown with a prefix message.
            items.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.FamilyHeader,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_738(),
                ValueA = string.IsNullOrEmpty(a?.RevitVersion) ? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_725() : Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_739() + a.RevitVersion,
                ValueB = string.IsNullOrEmpty(b?.RevitVersion) ? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_725() : Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_739() + b.RevitVersion,
                Status = versionEqual ? DiffStatus.Unchanged : DiffStatus.Changed,
                Priority = versionEqual ? DiffPriority.Low : DiffPriority.Medium,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_740()
            });

            // 文件大小
            long sizeA = a?.FileSize ?? 0;
            long sizeB = b?.FileSize ?? 0;
            // Sizes that differ by less than 1024 bytes count as equal. For example, 10240 and
            // 11000 differ by 760, so the row is Unchanged. This row is always Low priority and is
            // flagged as not a content difference.
            bool sizeEqual = Math.Abs(sizeA - sizeB) < 1024;
            items.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.FamilyHeader,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_741(),
                ValueA = FormatFileSize(sizeA),
                ValueB = FormatFileSize(sizeB),
                Status = sizeEqual ? DiffStatus.Unchanged : DiffStatus.Changed,
                Priority = DiffPriority.Low,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_742(),
                IsContentDifference = false
            });

            // Missing items were read as zeros or nulls above, so this list always holds six rows.
            return items;
        }

        /// <summary>
        /// 对比类型列表
        /// </summary>
        private List<TypeComparisonItem> CompareTypes(
            List<FamilyTypeItem> typesA, List<FamilyTypeItem> typesB,
            List<FamilyParameterItem> paramsA, List<FamilyParameterItem> paramsB)
        {
            // Produces one row per distinct type name found on either side, sorted by name.
            List<TypeComparisonItem> typeDiffs = new List<TypeComparisonItem>();

            // 使用字典索引，避免 FirstOrDefault/Any 造成的重复遍历
            Dictionary<string, FamilyTypeItem> typeDictA = new Dictionary<string, FamilyTypeItem>(StringComparer.OrdinalIgnoreCase);
            // Both indexes ignore case, so "Type 1" and "type 1" are treated as the same type.
            Dictionary<string, FamilyTypeItem> typeDictB = new Dictionary<string, FamilyTypeItem>(StringComparer.OrdinalIgnoreCase);

            // 构建类型索引（先到先得，跳过重复名称）
            foreach (FamilyTypeItem type in typesA)
            {
                // Blank names are skipped, and for duplicate names the first occurrence wins.
                // Later duplicates are never compared.
                if (!string.IsNullOrWhiteSpace(type.TypeName) && !typeDictA.ContainsKey(type.TypeName))
                {
                    typeDictA[type.TypeName] = type;
                }
            }

            foreach (FamilyTypeItem type in typesB)
            {
                // Same indexing rule for B, so a duplicate in B is dropped even if A holds the
                // name only once.
                if (!string.IsNullOrWhiteSpace(type.TypeName) && !typeDictB.ContainsKey(type.TypeName))
                {
                    typeDictB[type.TypeName] = type;
                }
            }

            // 获取所有类型名称的并集
            List<string> allTypeNames = typeDictA.Keys.Union(typeDictB.Keys, StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n).ToList();

            // 对比每个类型
            foreach (string typeName in allTypeNames)
            {
                // The union keeps A's spelling when the two names differ only in case. Because
                // both lookups ignore case, either spelling still finds the type on both sides.
                bool existsInA = typeDictA.ContainsKey(typeName);
                bool existsInB = typeDictB.ContainsKey(typeName);

                TypeComparisonItem diff = new TypeComparisonItem
                {
                    TypeName = typeName,
                    ExistsInA = existsInA,
                    ExistsInB = existsInB
                };

                // Each type ends in exactly one of three cases: present on both sides, only in B
                // (Added), or only in A (Removed).
                if (existsInA && existsInB)
                {
                    // 类型存在于两边，对比关联参数值
                    diff.Properties = CompareTypeProperties(typeName, TypeValues(typeDictA[typeName], paramsA), TypeValues(typeDictB[typeName], paramsB));
                    // A single added, removed or changed property marks the type Changed with
                    // Medium priority.
                    if (diff.Properties.Any(p => p.Status != DiffStatus.Unchanged))
                    {
                        diff.Status = DiffStatus.Changed;
                        diff.Priority = DiffPriority.Medium;
                    }
                    else
                    {
                        // 属性值相同，类型存在于两边视为"未变更"
                        diff.Status = DiffStatus.Unchanged;
                        diff.Priority = DiffPriority.Low;
                    }
                }
                else if (existsInB)
                {
                    // A type present only in B is Added with High priority and has no property
                    // list.
                    diff.Status = DiffStatus.Added;
                    diff.Priority = DiffPriority.High;
                }
                else
                {
                    // The remaining case, a type present only in A, is Removed with High priority.
                    diff.Status = DiffStatus.Removed;
                    diff.Priority = DiffPriority.High;
                }

                // Rows are added in name order, which BuildAllDifferences keeps.
                typeDiffs.Add(diff);
            }

            return typeDiffs;
        }

        /// <summary>
        /// A type's own parameter values as parameter items; a type with none stored takes the
        /// family's parameters.
        /// </summary>
        private static List<FamilyParameterItem> TypeValues(FamilyTypeItem type, List<FamilyParameterItem> familyParameters)
        {
            if (type.Parameters == null || type.Parameters.Count == 0) return familyParameters;
            return type.Parameters.Select(p => new FamilyParameterItem { ParameterName = p.Key, Value = p.Value }).ToList();
        }

        /// <summary>
        /// 对比类型的关联参数值
        /// </summary>
        private List<TypePropertyDiff> CompareTypeProperties(
            string typeName,
            List<FamilyParameterItem> paramsA, List<FamilyParameterItem> paramsB)
        {
            // Returns one row per distinct trimmed parameter name found on either side, sorted by
            // name. Each row carries display values and a status.
            List<TypePropertyDiff> propDiffs = new List<TypePropertyDiff>();

            // 先将参数列表转为 字典 → typeValue 映射（O(n)，然后查找 O(1)）
            Dictionary<string, string> typeValueMapA = paramsA.Where(p => p.ParameterName != null).GroupBy(p => p.ParameterName.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);
            // Names are trimmed and grouped case-insensitively, and the first value in each group
            // is kept. For example, " Width" = 10 and "width" = 12 in A collapse to one key with
            // value 10.
            Dictionary<string, string> typeValueMapB = paramsB.Where(p => p.ParameterName != null).GroupBy(p => p.ParameterName.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);

            // 对比类型本身的属性值（参数名、值）
            List<string> allParamNames = typeValueMapA.Keys.Union(typeValueMapB.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(p => p).ToList();

            foreach (string paramName in allParamNames)
            {
                // TryGetValue fills valueA and valueB, and the existence flags decide which
                // placeholder replaces them below.
                bool existsA = typeValueMapA.TryGetValue(paramName, out string valueA);
                bool existsB = typeValueMapB.TryGetValue(paramName, out string valueB);

                // A blank value becomes one placeholder and a missing parameter becomes another.
                // Values are compared after this replacement, so an empty value on one side and a
                // whitespace value on the other compare as equal.
                valueA = existsA ? (string.IsNullOrWhiteSpace(valueA) ? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_743() : valueA) : Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_744();
                valueB = existsB ? (string.IsNullOrWhiteSpace(valueB) ? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_743() : valueB) : Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_744();

                DiffStatus status = DiffStatus.Unchanged;
                // Missing in A gives Added, missing in B gives Removed, otherwise values are
                // compared ignoring case. For example, "10 mm" against "10 MM" stays Unchanged.
                if (!existsA) status = DiffStatus.Added;
                else if (!existsB) status = DiffStatus.Removed;
                else if (!string.Equals(valueA, valueB, StringComparison.OrdinalIgnoreCase)) status = DiffStatus.Changed;

                // The row stores the display values after replacement, not the raw parameter
                // values.
                propDiffs.Add(new TypePropertyDiff
                {
                    ParameterName = paramName,
                    ValueA = valueA,
                    ValueB = valueB,
                    Status = status
                });
            }

            // Holds one row per name in the union, so its length equals the number of distinct
            // trimmed names.
            return propDiffs;
        }

        /// <summary>
        /// 对比参数列表
        /// </summary>
        private List<ParameterComparisonItem> CompareParameters(
            List<FamilyParameterItem> paramsA, List<FamilyParameterItem> paramsB)
        {
            // Compares parameter structure only: type and shared flag. Parameter values are
            // compared only through type properties and materials.
            List<ParameterComparisonItem> paramDiffs = new List<ParameterComparisonItem>();

            // 使用字典索引（先到先得，跳过重复名称）
            Dictionary<string, FamilyParameterItem> paramDictA = new Dictionary<string, FamilyParameterItem>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, FamilyParameterItem> paramDictB = new Dictionary<string, FamilyParameterItem>(StringComparer.OrdinalIgnoreCase);

            foreach (FamilyParameterItem p in paramsA)
            {
                // Names are not trimmed here, so " Width" and "Width" are separate entries in this
                // list even though CompareTypeProperties merges them. First occurrence wins.
                if (!string.IsNullOrWhiteSpace(p.ParameterName) && !paramDictA.ContainsKey(p.ParameterName))
                {
                    paramDictA[p.ParameterName] = p;
                }
            }

            foreach (FamilyParameterItem p in paramsB)
            {
                if (!string.IsNullOrWhiteSpace(p.ParameterName) && !paramDictB.ContainsKey(p.ParameterName))
                {
                    paramDictB[p.ParameterName] = p;
                }
            }

            // 获取所有参数名
            List<string> allNames = paramDictA.Keys.Union(paramDictB.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();

            foreach (string name in allNames)
            {
                // Each name is found in at least one index, because the name list is the union of
                // both key sets.
                bool hasA = paramDictA.TryGetValue(name, out FamilyParameterItem pA);
                bool hasB = paramDictB.TryGetValue(name, out FamilyParameterItem pB);

                // A null ParameterType is shown with a placeholder message, and a missing side
                // with another. The shared flags default to false for the missing side.
                ParameterComparisonItem diff = new ParameterComparisonItem
                {
                    ParameterName = name,
                    ParameterTypeA = hasA ? (pA.ParameterType ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_745()) : Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732(),
                    ParameterTypeB = hasB ? (pB.ParameterType ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_745()) : Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732(),
                    IsSharedA = hasA && pA.IsShared,
                    IsSharedB = hasB && pB.IsShared
                };

                // Only a name present on both sides gets a real structural comparison.
                if (hasA && hasB)
                {
                    // 参数类型或共享属性有差异（仅检查结构字段，不检查值）
                    if (!string.Equals(pA.ParameterType, pB.ParameterType, StringComparison.OrdinalIgnoreCase) ||
                        pA.IsShared != pB.IsShared)
                    {
                        // A different type or shared flag marks the row Changed with Medium
                        // priority. Two null types compare as equal. The Details text concatenates
                        // the raw types, so a null type adds nothing to it.
                        diff.Status = DiffStatus.Changed;
                        diff.Priority = DiffPriority.Medium;
                        diff.Details = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_746() + pA.ParameterType + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_747() + pB.ParameterType;
                    }
                    else
                    {
                        // Equal type and shared flag leave the row Unchanged, even if the values
                        // differ.
                        diff.Status = DiffStatus.Unchanged;
                        diff.Priority = DiffPriority.Low;
                    }
                }
                else if (hasB)
                {
                    // A parameter present only in B is Added with High priority.
                    diff.Status = DiffStatus.Added;
                    diff.Priority = DiffPriority.High;
                }
                else
                {
                    // A parameter present only in A is Removed with High priority.
                    diff.Status = DiffStatus.Removed;
                    diff.Priority = DiffPriority.High;
                }

                paramDiffs.Add(diff);
            }

            // Rows come out sorted by name.
            return paramDiffs;
        }

        /// <summary>
        /// 对比嵌套族
        /// </summary>
        private List<NestedFamilyComparisonItem> CompareNestedFamilies(FamilyItem a, FamilyItem b)
        {
            // Returns at most one summary row, built from NestedFamilyCount alone.
            List<NestedFamilyComparisonItem> nestedDiffs = new List<NestedFamilyComparisonItem>();

            int countA = a?.NestedFamilyCount ?? 0;
            int countB = b?.NestedFamilyCount ?? 0;

            // With no nested families on either side, the list stays empty, so nothing is counted
            // or shown for this category.
            if (countA == 0 && countB == 0)
            {
                return nestedDiffs; // 两边都没有嵌套族，不需要记录
            }

            // Equal non-zero counts give one Unchanged row whose name is built from the count.
            // Families with different nested members but the same count therefore show as
            // unchanged. Unequal counts give one High-priority row, Added when B has more and
            // Removed when it has fewer. For example, 2 against 5 gives Added with Details built
            // from 2 and 5.
            if (countA == countB)
            {
                nestedDiffs.Add(new NestedFamilyComparisonItem
                {
                    FamilyName = countA + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_749(),
                    Category = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_750(),
                    Status = DiffStatus.Unchanged,
                    Priority = DiffPriority.Low,
                    Details = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_751()
                });
            }
            else
            {
                // 嵌套族数量变化
                nestedDiffs.Add(new NestedFamilyComparisonItem
                {
                    FamilyName = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_752(),
                    Category = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_750(),
                    Status = countB > countA ? DiffStatus.Added : DiffStatus.Removed,
                    Priority = DiffPriority.High,
                    Details = countA + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_754() + countB + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_755()
                });
            }

            // Holds zero or one row.
            return nestedDiffs;
        }

        /// <summary>
        /// 对比材质（从参数中筛选含材质关键字的）
        /// </summary>
        private List<MaterialComparisonItem> CompareMaterials(
            List<FamilyParameterItem> paramsA, List<FamilyParameterItem> paramsB)
        {
            // Treats as material parameters those whose name or type contains the keyword message,
            // compared case-insensitively. It then compares their values by parameter name.
            List<MaterialComparisonItem> materialDiffs = new List<MaterialComparisonItem>();

            // 筛选材质相关参数
            List<FamilyParameterItem> materialsA = paramsA.Where(p =>
                (p.ParameterName != null && p.ParameterName.IndexOf(Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_756(), StringComparison.OrdinalIgnoreCase) >= 0) ||
                (p.ParameterType != null && p.ParameterType.IndexOf(Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_756(), StringComparison.OrdinalIgnoreCase) >= 0)
            ).ToList();

            // B is filtered by the same rule as A. A parameter qualifies through either its name
            // or its type text.
            List<FamilyParameterItem> materialsB = paramsB.Where(p =>
                (p.ParameterName != null && p.ParameterName.IndexOf(Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_756(), StringComparison.OrdinalIgnoreCase) >= 0) ||
                (p.ParameterType != null && p.ParameterType.IndexOf(Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_756(), StringComparison.OrdinalIgnoreCase) >= 0)
            ).ToList();

            // 收集所有材质参数名（并集）
            List<string> allMatParams = materialsA.Select(p => p.ParameterName)
                .Union(materialsB.Select(p => p.ParameterName), StringComparer.OrdinalIgnoreCase)
                .Distinct().ToList();

            // The names come from a case-insensitive union, so each material parameter appears
            // once, spelled as first seen in A and otherwise as in B.
            foreach (string paramName in allMatParams)
            {
                // Lookups ignore case and take the first match, so among duplicate names only the
                // first one's value is compared.
                FamilyParameterItem paramA = materialsA.FirstOrDefault(p => string.Equals(p.ParameterName, paramName, StringComparison.OrdinalIgnoreCase));
                FamilyParameterItem paramB = materialsB.FirstOrDefault(p => string.Equals(p.ParameterName, paramName, StringComparison.OrdinalIgnoreCase));

                DiffStatus status = DiffStatus.Unchanged;
                // Missing in A gives Added, missing in B gives Removed, otherwise the values are
                // compared ignoring case. Only values are compared here, not types.
                if (paramA == null) status = DiffStatus.Added;
                else if (paramB == null) status = DiffStatus.Removed;
                else if (!string.Equals(paramA.Value, paramB.Value, StringComparison.OrdinalIgnoreCase))
                    status = DiffStatus.Changed;

                // MaterialName prefers B's value, then A's value, then the parameter name. A
                // missing side's value is shown with a placeholder. Any change gets Medium
                // priority.
                materialDiffs.Add(new MaterialComparisonItem
                {
                    MaterialName = paramB?.Value ?? paramA?.Value ?? paramName,
                    ParameterName = paramName,
                    ValueA = paramA?.Value ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_760(),
                    ValueB = paramB?.Value ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_760(),
                    Status = status,
                    Priority = status == DiffStatus.Unchanged ? DiffPriority.Low : DiffPriority.Medium
                });
            }

            // Entries follow union order, not sorted order.
            return materialDiffs;
        }

        /// <summary>
        /// 对比文件元信息
        /// </summary>
        private List<FamilyDifferenceItem> CompareFileMetadata(FamilyItem a, FamilyItem b)
        {
            // Returns four rows in a fixed order: file name, hash, modified date and path. All are
            // Low priority and flagged as not content differences.
            List<FamilyDifferenceItem> metaDiffs = new List<FamilyDifferenceItem>();

            // 文件名
            bool nameEqual = string.Equals(a?.FileName, b?.FileName, StringComparison.OrdinalIgnoreCase);
            // File names are compared case-insensitively. Two null names count as equal.
            metaDiffs.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.FileMetadata,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_761(),
                ValueA = a?.FileName ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732(),
                ValueB = b?.FileName ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732(),
                Status = nameEqual ? DiffStatus.Unchanged : DiffStatus.Changed,
                Priority = DiffPriority.Low,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_742(),
                IsContentDifference = false
            });

            // 文件哈希值
            bool hashEqual = !string.IsNullOrEmpty(a?.FileHash) && string.Equals(a?.FileHash, b?.FileHash, StringComparison.OrdinalIgnoreCase);
            // The hashes match only when A's hash is non-empty and equals B's, ignoring case. Two
            // missing hashes are therefore reported as Changed. Both values are shortened for
            // display by TruncateHash.
            metaDiffs.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.FileMetadata,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_762(),
                ValueA = TruncateHash(a?.FileHash),
                ValueB = TruncateHash(b?.FileHash),
                Status = hashEqual ? DiffStatus.Unchanged : DiffStatus.Changed,
                Priority = DiffPriority.Low,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_763(),
                IsContentDifference = false,
                Details = hashEqual ? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_764() : Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_765()
            });

            // 修改时间
            bool dateEqual = a != null && b != null && a.LastModified.Date == b.LastModified.Date;
            // Only the calendar date of LastModified is compared. Files saved at different times
            // on the same day count as unchanged, and a missing item on either side gives Changed.
            // The display format string comes from resources.
            metaDiffs.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.FileMetadata,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_766(),
                ValueA = a?.LastModified.ToString(Resources2.Messages.FamilyCompareService_FormatDateTime()) ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732(),
                ValueB = b?.LastModified.ToString(Resources2.Messages.FamilyCompareService_FormatDateTime()) ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732(),
                Status = dateEqual ? DiffStatus.Unchanged : DiffStatus.Changed,
                Priority = DiffPriority.Low,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_767(),
                IsContentDifference = false
            });

            // 文件路径
            bool pathEqual = string.Equals(a?.FilePath, b?.FilePath, StringComparison.OrdinalIgnoreCase);
            // Paths are compared case-insensitively, and a missing item is shown with a
            // placeholder.
            metaDiffs.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.FileMetadata,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_768(),
                ValueA = a?.FilePath ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732(),
                ValueB = b?.FilePath ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732(),
                Status = pathEqual ? DiffStatus.Unchanged : DiffStatus.Changed,
                Priority = DiffPriority.Low,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_555(),
                IsContentDifference = false
            });

            // Always holds four rows, whatever the inputs.
            return metaDiffs;
        }

        /// <summary>
        /// 对比健康检查结果
        /// </summary>
        private List<FamilyDifferenceItem> CompareHealth(FamilyHealthResult healthA, FamilyHealthResult healthB)
        {
            // Returns nothing when neither health result exists. Otherwise it returns a score row
            // and an issue-count row.
            List<FamilyDifferenceItem> healthDiffs = new List<FamilyDifferenceItem>();

            // Because of this early return, a comparison without health data adds no health rows
            // to the combined list.
            if (healthA == null && healthB == null)
            {
                return healthDiffs;
            }

            // A missing result counts as a score of 100. For example, healthA null and healthB
            // scoring 70 differ by 30, which exceeds 20, so the row is Changed with High priority.
            int scoreA = healthA?.OverallScore ?? 100;
            int scoreB = healthB?.OverallScore ?? 100;
            bool scoreEqual = scoreA == scoreB;

            // The display value joins the score, the status text or a placeholder, and surrounding
            // messages. Priority depends only on the size of the gap, not on its direction.
            healthDiffs.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.ConsistencyRisk,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_769(),
                ValueA = scoreA + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_770() + (healthA?.Status.ToString() ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_771()) + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_772(),
                ValueB = scoreB + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_770() + (healthB?.Status.ToString() ?? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_771()) + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_772(),
                Status = scoreEqual ? DiffStatus.Unchanged : DiffStatus.Changed,
                Priority = Math.Abs(scoreA - scoreB) > 20 ? DiffPriority.High : DiffPriority.Low,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_773(),
                IsContentDifference = false
            });

            // 对比问题数量
            int issuesA = healthA?.IssuesCount ?? 0;
            int issuesB = healthB?.IssuesCount ?? 0;
            // Equal counts, or fewer issues in B, give Unchanged. Only more issues in B gives
            // Changed. For example, 5 to 3 is Unchanged and 3 to 5 is Changed. A missing result
            // counts as zero issues.
            healthDiffs.Add(new FamilyDifferenceItem
            {
                Category = DiffCategory.ConsistencyRisk,
                Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_774(),
                ValueA = issuesA + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_775(),
                ValueB = issuesB + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_775(),
                Status = issuesA == issuesB ? DiffStatus.Unchanged : (issuesB < issuesA ? DiffStatus.Unchanged : DiffStatus.Changed),
                Priority = DiffPriority.Low,
                AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_773(),
                IsContentDifference = false
            });

            // Holds zero or two rows.
            return healthDiffs;
        }

        /// <summary>
        /// 构建汇总差异报告（综合所有分类）
        /// </summary>
        private List<FamilyDifferenceItem> BuildAllDifferences(FamilyCompareResultV2 result)
        {
            // Flattens all categories into one list in a fixed order: overview, types, parameters,
            // nested, materials, file metadata, health. The overview, metadata and health rows are
            // reused as they are, and the other categories are converted into rows.
            List<FamilyDifferenceItem> all = new List<FamilyDifferenceItem>();

            // 总览差异
            all.AddRange(result.OverviewDiffs);

            // 类型差异
            foreach (TypeComparisonItem tDiff in result.TypeDiffs)
            {
                // Each type becomes a row showing presence on each side. Details is set only for
                // Changed types and is built from the type's changed-property count.
                all.Add(new FamilyDifferenceItem
                {
                    Category = DiffCategory.TypeCoverage,
                    Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_746() + tDiff.TypeName,
                    ValueA = tDiff.ExistsInA ? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_776() : Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_777(),
                    ValueB = tDiff.ExistsInB ? Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_776() : Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_777(),
                    Status = tDiff.Status,
                    Priority = tDiff.Priority,
                    AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_778(),
                    Details = tDiff.Status == DiffStatus.Changed ? tDiff.ChangedPropertiesCount + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_780() : null
                });
            }

            // 参数差异
            foreach (ParameterComparisonItem pDiff in result.ParameterDiffs)
            {
                // Parameter rows show the parameter types as their values, not the parameter
                // values, matching the structure-only comparison.
                all.Add(new FamilyDifferenceItem
                {
                    Category = DiffCategory.ParameterStructure,
                    Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_781() + pDiff.ParameterName,
                    ValueA = pDiff.ParameterTypeA,
                    ValueB = pDiff.ParameterTypeB,
                    Status = pDiff.Status,
                    Priority = pDiff.Priority,
                    AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_782(),
                    Details = pDiff.Details
                });
            }

            // 嵌套族差异
            foreach (NestedFamilyComparisonItem nDiff in result.NestedDiffs)
            {
                // The nested row shows the same placeholder on both sides. The actual counts are
                // carried only in Details.
                all.Add(new FamilyDifferenceItem
                {
                    Category = DiffCategory.NestedFamilies,
                    Title = nDiff.FamilyName,
                    ValueA = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732(),
                    ValueB = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_732(),
                    Status = nDiff.Status,
                    Priority = nDiff.Priority,
                    AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_737(),
                    Details = nDiff.Details
                });
            }

            // 材质差异
            foreach (MaterialComparisonItem mDiff in result.MaterialDiffs)
            {
                // Material rows keep the display values chosen in CompareMaterials, including the
                // placeholder for a missing side.
                all.Add(new FamilyDifferenceItem
                {
                    Category = DiffCategory.MaterialConfiguration,
                    Title = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_783() + mDiff.ParameterName + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_772(),
                    ValueA = mDiff.ValueA,
                    ValueB = mDiff.ValueB,
                    Status = mDiff.Status,
                    Priority = mDiff.Priority,
                    AffectedObject = Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_784()
                });
            }

            // 文件元信息差异
            all.AddRange(result.FileMetadataDiffs);

            // 健康差异
            all.AddRange(result.HealthDiffs);

            // The combined list always starts with the six overview rows and ends with any health
            // rows.
            return all;
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            // Zero or negative sizes give a placeholder. One MiB or more is shown in MB with two
            // decimals, for example 1,572,864 bytes gives "1.50 MB". Smaller sizes are shown in KB
            // with one decimal, for example 512 gives "0.5 KB". Number formatting follows the
            // current culture.
            if (bytes <= 0) return Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_785();
            if (bytes >= 1024 * 1024)
                return $"{bytes / (1024.0 * 1024.0):F2} MB";
            return $"{bytes / 1024.0:F1} KB";
        }

        /// <summary>
        /// 截取 Hash 值
        /// </summary>
        private static string TruncateHash(string hash)
        {
            // An empty or null hash gives a placeholder, and hashes of 12 characters or fewer are
            // kept whole. Longer ones keep their first 10 characters plus a suffix message, so a
            // 64-character hash is shown as 10 characters and the suffix.
            if (string.IsNullOrEmpty(hash)) return Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_760();
            if (hash.Length <= 12) return hash;
            return hash.Substring(0, 10) + Resources2.Messages.ClassF_FamilyCompareServiceV2_RetMsg_786();
        }

        #endregion
    }
}
