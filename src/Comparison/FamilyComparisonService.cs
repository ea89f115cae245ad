/*
 * Compares two family items by reading each one's types and parameters from a repository, running
 * a health check on each if a health checker was supplied, and passing all of it to a scoring
 * service that builds the result. Each result is stored in a concurrent dictionary keyed by both
 * family ids and their last-modified ticks. Asking again for the same pair returns the stored
 * object until either family's modification time changes. Order matters: A stays first in the key
 * and in every argument list, so swapping the families makes a separate cache entry.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using App.FamilyAnalysis;
using DimensionTools;
using RalroLix.FamilyManager.Compare.Models;
using RalroLix.FamilyManager.Health.Models;
using RalroLix.FamilyManager.Models;

namespace Comparison;

/// <summary>
/// Family Diff & Comparison Engine.
/// Compares two families and caches the comparison results for re-selection.
/// </summary>
public class FamilyComparisonService : AuditReporter
{
    /// <summary>
    /// Never null after construction, because a new FamilyRepository is created when none is
    /// passed.
    /// </summary>
    private readonly FamilyRepository _structureEngine;
    /// <summary>
    /// May stay null; Compare then passes null health results to the scoring service and no health
    /// check runs.
    /// </summary>
    private readonly FamilyHealthChecker? _healthEngine;
    private readonly FamilyCompareService _scoringService;

    /// <summary>
    /// Cache of comparison results keyed by family ids and last modified ticks.
    /// </summary>
    private readonly ConcurrentDictionary<string, FamilyCompareResultV2> _comparisonCache = new();

    /// <summary>
    /// Chains to the two-argument constructor, which gives a fresh repository and no health
    /// checker.
    /// </summary>
    public FamilyComparisonService() : this(null, null)
    {
    }

    public FamilyComparisonService(FamilyRepository? structureEngine, FamilyHealthChecker? healthEngine)
    {
        _structureEngine = structureEngine ?? new FamilyRepository();
        _healthEngine = healthEngine;
        _scoringService = new FamilyCompareService();
    }

    /// <summary>
    /// Cache key generator using the family ids and their last modified ticks.
    /// </summary>
    private string GenerateComparisonCacheKey(FamilyItem familyA, FamilyItem familyB)
    {
        // Example: ids a and b with ticks 500 and 900 give "a_500_vs_b_900", and the reversed pair
        // gives "b_900_vs_a_500", a different key.
        return $"{familyA.FamilyId}_{familyA.LastModified.Ticks}_vs_{familyB.FamilyId}_{familyB.LastModified.Ticks}";
    }

    /// <summary>
    /// Compares two family items (A and B), utilizing caching.
    /// Reads the family types and parameters from the family repository.
    /// </summary>
    /// <param name="familyA">Source Family A.</param>
    /// <param name="familyB">Target Family B.</param>
    /// <param name="forceRefresh">Force bypass cache.</param>
    /// <returns>The comparison result, or null when a family is missing.</returns>
    public FamilyCompareResultV2? Compare(FamilyItem familyA, FamilyItem familyB, bool forceRefresh = false)
    {
        // Either side null returns null before the key is built, since building the key reads both
        // items.
        if (familyA == null || familyB == null) return null;

        string cacheKey = GenerateComparisonCacheKey(familyA, familyB);

        // 1. Check Cache
        if (!forceRefresh && _comparisonCache.TryGetValue(cacheKey, out var cachedResult))
        {
            // The same object is returned on every hit, so its Duration and ComparedAt stay from
            // the first run, and any change a caller makes to it is seen by later hits.
            return cachedResult; // Cache Hit O(1)
        }

        // The timing covers the repository reads, the health checks and the scoring, but not the
        // cache lookup.
        var sw = Stopwatch.StartNew();

        // Read the types and parameters of both families
        var typesA = _structureEngine.GetFamilyTypes(familyA.FamilyId);
        var typesB = _structureEngine.GetFamilyTypes(familyB.FamilyId);
        var paramsA = _structureEngine.GetFamilyParameters(familyA.FamilyId);
        var paramsB = _structureEngine.GetFamilyParameters(familyB.FamilyId);

        // Resolve health results
        var healthA = _healthEngine?.AnalyzeFamily(familyA, false);
        // With no health engine both values stay null.
        var healthB = _healthEngine?.AnalyzeFamily(familyB, false);

        var result = _scoringService.CompareFamilies(
            familyA, familyB,
            typesA, typesB,
            paramsA, paramsB,
            healthA, healthB);

        sw.Stop();
        // Set after CompareFamilies returns, so it replaces any duration the scoring service
        // wrote.
        result.Duration = sw.Elapsed;

        // Indexer assignment overwrites an existing entry, so a forced refresh replaces the stored
        // result. Two concurrent callers with the same key may both compute, and the last write
        // wins.
        _comparisonCache[cacheKey] = result;
        return result;
    }
}
