/*
 * Runs a duplicate scan of the family catalog on a background thread and manages the groups it
 * finds. Fingerprints whose LastModified still matches are taken from the cache, and the rest are
 * rebuilt. Candidate pairs from the finder are scored, with each family's types and parameters
 * read once per run. Pairs scoring at least 0.70 are grouped, and the groups are saved to the
 * cache repository. The other methods read, flag or clear the saved groups, or delete every
 * non-primary member of a group. Deletion sends the files to the Recycle Bin, deletes thumbnails,
 * removes the database rows and then removes the cache entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Duplicates.Models;
using RalroLix.FamilyManager.Helpers;
using RalroLix.FamilyManager.Models;

namespace App.Health.Rules
{
    /// <summary>
    /// Concrete implementation of the duplicate analysis engine.
    /// Coordinates database read operations, fingerprint comparisons, and group building.
    /// </summary>
    public class DuplicateFamilyService : IDuplicateService
    {
        /// <summary>
        /// Family catalog store: the source of families, types and parameters, and the target of
        /// family deletions.
        /// </summary>
        private readonly FamilyRepository _dbService;
        /// <summary>
        /// Persistent cache of fingerprints and duplicate groups, read and written across runs.
        /// </summary>
        private readonly DuplicateRepository _cacheService;
        private readonly DuplicateFinder _duplicateFinder;
        private readonly DuplicateComparer _candidateScorer;
        private readonly DuplicateGroupAnalyzer _groupBuilder;

        /// <summary>
        /// Passes nulls to the main constructor, so both repositories get their default instances.
        /// </summary>
        public DuplicateFamilyService()
            : this(null, null)
        {
        }

        /// <summary>
        /// Either repository may be null and is then replaced by a new default instance; the
        /// finder, comparer and group analyzer are always created here.
        /// </summary>
        public DuplicateFamilyService(FamilyRepository dbService, DuplicateRepository cacheService)
        {
            _dbService = dbService ?? new FamilyRepository();
            _cacheService = cacheService ?? new DuplicateRepository();
            _duplicateFinder = new DuplicateFinder();
            _candidateScorer = new DuplicateComparer();
            _groupBuilder = new DuplicateGroupAnalyzer();
        }

        /// <summary>
        /// Executes full analysis to detect duplicates in the family catalog.
        /// </summary>
        public async Task<DuplicateAnalysisSummary> AnalyzeAsync(IProgress<DuplicateScanProgress> progress = null, CancellationToken cancellationToken = default)
        {
            // The token passed to Task.Run only stops the work if it is already cancelled at
            // start; after that, cancellation is seen only by the checks inside the two loops, and
            // the awaited task then faults with OperationCanceledException.
            return await Task.Run(() =>
            {
                // Timing starts before the catalog read, so ExecutionDuration also covers the
                // early return for small catalogs.
                var stopwatch = Stopwatch.StartNew();

                progress?.Report(new DuplicateScanProgress
                {
                    StatusMessage = LocalizationHelper.T("RalroLix.FamilyManager.Duplicates.Service.Status.ReadingFamilies"),
                    TotalFamilies = 0,
                    ProcessedFamilies = 0
                });

                // 1. Obtener todas las familias
                var allFamilies = _dbService.GetAllFamilies();
                // At least two families are needed to form a pair; otherwise the summary has zero
                // groups and Groups keeps its default value.
                if (allFamilies == null || allFamilies.Count < 2)
                {
                    return new DuplicateAnalysisSummary
                    {
                        TotalGroups = 0,
                        ExecutionDuration = stopwatch.Elapsed
                    };
                }

                // Construir diccionario de búsqueda rápido
                var familyMap = allFamilies
                    .Where(f => !string.IsNullOrEmpty(f?.FamilyId))
                    .GroupBy(f => f.FamilyId)
                    .ToDictionary(g => g.Key, g => g.First());

                // 2. Obtener o calcular huellas (cacheadas con LastModified)
                var cachedFingerprints = _cacheService.LoadFingerprints();
                // Keyed by FamilyId and filled for every family; the finder reads it to look up
                // fingerprints for candidate pairs.
                var currentFingerprints = new Dictionary<string, FamilyFingerprint>();
                int fpCompleted = 0;

                foreach (var f in allFamilies)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A cached fingerprint is reused only when LastModified is exactly equal; any
                    // change, or a family missing from the cache, causes a rebuild from freshly
                    // read types and parameters.
                    if (cachedFingerprints.TryGetValue(f.FamilyId, out var cachedFp) &&
                        cachedFp.LastModified == f.LastModified)
                    {
                        currentFingerprints[f.FamilyId] = cachedFp; // Reutilizar huella vigente
                    }
                    else
                    {
                        // Recargar tipos y parámetros de esta familia y construir huella completa
                        var types = _dbService.GetFamilyTypes(f.FamilyId);
                        var parameters = _dbService.GetFamilyParameters(f.FamilyId);
                        var fp = FingerprintBuilder.BuildFingerprint(f, types, parameters);
                        // Each rebuilt fingerprint is saved at once, so a run cancelled partway
                        // still keeps the fingerprints built so far.
                        currentFingerprints[f.FamilyId] = fp;

                        // Guardar en caché para la siguiente corrida
                        _cacheService.SaveFingerprint(fp);
                    }

                    fpCompleted++;
                    // Reports every 50 families and always on the last one; with 120 families this
                    // reports at 50, 100 and 120.
                    if (fpCompleted % 50 == 0 || fpCompleted == allFamilies.Count)
                    {
                        progress?.Report(new DuplicateScanProgress
                        {
                            StatusMessage = $"{LocalizationHelper.T("RalroLix.FamilyManager.Duplicates.Service.Status.LoadingFingerprints")} {fpCompleted}/{allFamilies.Count}...",
                            TotalFamilies = allFamilies.Count,
                            ProcessedFamilies = fpCompleted
                        });
                    }
                }

                // Marks the end of the fingerprint stage before candidate generation, which
                // reports no progress of its own.
                progress?.Report(new DuplicateScanProgress
                {
                    StatusMessage = LocalizationHelper.T("RalroLix.FamilyManager.Duplicates.Service.Status.GeneratingCandidates"),
                    TotalFamilies = allFamilies.Count,
                    ProcessedFamilies = allFamilies.Count
                });

                // 3. Generación de pares candidatos (Candidate Generation)
                var candidates = _duplicateFinder.FindDuplicates(allFamilies, currentFingerprints);

                // 4. Cargar tipos y parámetros bajo demanda SOLO para los candidatos (para evitar saturar RAM)
                var typesCache = new Dictionary<string, List<FamilyTypeItem>>();
                // These per-run dictionaries mean a family that appears in many pairs is read from
                // the database only once; they are dropped when the task ends.
                var paramsCache = new Dictionary<string, List<FamilyParameterItem>>();

                // Holds only pairs that pass the threshold; during this loop its count is sent as
                // GroupsFound.
                var scoredResults = new List<DuplicateComparer.ComparisonResult>();
                int pairIndex = 0;
                foreach (var pair in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Incremented before the report check, so counts start at 1; with 60 pairs
                    // this reports at 25, 50 and 60, and TotalFamilies and ProcessedFamilies carry
                    // pair counts in this stage.
                    pairIndex++;

                    if (pairIndex % 25 == 0 || pairIndex == candidates.Count)
                    {
                        progress?.Report(new DuplicateScanProgress
                        {
                            StatusMessage = $"{LocalizationHelper.T("RalroLix.FamilyManager.Duplicates.Service.Status.EvaluatingCandidates")} {pairIndex}/{candidates.Count}...",
                            TotalFamilies = candidates.Count,
                            ProcessedFamilies = pairIndex,
                            PairsEvaluated = pairIndex,
                            GroupsFound = scoredResults.Count
                        });
                    }

                    // Asegurar que tipos/parámetros de A y B estén cargados en caché
                    if (!typesCache.TryGetValue(pair.First.FamilyId, out var typesA))
                    {
                        // Types and parameters are loaded separately, so one family can be present
                        // in typesCache and still be missing from paramsCache.
                        typesA = _dbService.GetFamilyTypes(pair.First.FamilyId);
                        typesCache[pair.First.FamilyId] = typesA;
                    }
                    if (!typesCache.TryGetValue(pair.Second.FamilyId, out var typesB))
                    {
                        typesB = _dbService.GetFamilyTypes(pair.Second.FamilyId);
                        typesCache[pair.Second.FamilyId] = typesB;
                    }

                    if (!paramsCache.TryGetValue(pair.First.FamilyId, out var paramsA))
                    {
                        paramsA = _dbService.GetFamilyParameters(pair.First.FamilyId);
                        paramsCache[pair.First.FamilyId] = paramsA;
                    }
                    if (!paramsCache.TryGetValue(pair.Second.FamilyId, out var paramsB))
                    {
                        paramsB = _dbService.GetFamilyParameters(pair.Second.FamilyId);
                        paramsCache[pair.Second.FamilyId] = paramsB;
                    }

                    // Evaluar par
                    var score = _candidateScorer.Compare(
                        pair.First,
                        pair.Second,
                        pair.FirstFingerprint,
                        pair.SecondFingerprint,
                        typesA,
                        typesB,
                        paramsA,
                        paramsB
                    );

                    // Null results are dropped; a score of exactly 0.70 is kept and 0.69 is
                    // discarded.
                    if (score != null && score.Score >= 0.70) // Umbral de similitud mínimo
                    {
                        scoredResults.Add(score);
                    }
                }

                // The grouping step receives only accepted pairs, together with the map that keeps
                // the first family for each non-empty FamilyId.
                progress?.Report(new DuplicateScanProgress
                {
                    StatusMessage = LocalizationHelper.T("RalroLix.FamilyManager.Duplicates.Service.Status.GroupingResults"),
                    TotalFamilies = candidates.Count,
                    ProcessedFamilies = candidates.Count,
                    GroupsFound = scoredResults.Count
                });

                // 5. Agrupar resultados
                var groups = _groupBuilder.FindDuplicateGroups(scoredResults, familyMap);

                // 6. Guardar grupos en el caché
                _cacheService.SaveGroups(groups);

                // The stopwatch stops before the tier counts, so ExecutionDuration does not
                // include building the summary.
                stopwatch.Stop();

                // Each tier is counted on its own; a group of any other tier shows up only in
                // TotalGroups.
                int exactCount = groups.Count(g => g.Tier == DuplicateClassificationTier.Exact);
                int strongCount = groups.Count(g => g.Tier == DuplicateClassificationTier.Strong);
                int possibleCount = groups.Count(g => g.Tier == DuplicateClassificationTier.Possible);

                // Distinct is needed because one family can be a member of several groups.
                int involved = groups.SelectMany(g => g.Members).Select(m => m.Family.FamilyId).Distinct().Count();

                // The word "groups" and the family count are added after the localized text, so
                // that part of the message is not localized.
                progress?.Report(new DuplicateScanProgress
                {
                    StatusMessage = $"{LocalizationHelper.T("RalroLix.FamilyManager.Duplicates.Service.Status.Completed")} {groups.Count} groups ({involved} families).",
                    TotalFamilies = allFamilies.Count,
                    ProcessedFamilies = allFamilies.Count,
                    PairsEvaluated = candidates.Count,
                    GroupsFound = groups.Count
                });

                return new DuplicateAnalysisSummary
                {
                    TotalGroups = groups.Count,
                    ExactDuplicatesCount = exactCount,
                    StrongDuplicatesCount = strongCount,
                    PossibleDuplicatesCount = possibleCount,
                    FamiliesInvolvedCount = involved,
                    ExecutionDuration = stopwatch.Elapsed,
                    Groups = groups
                };
            }, cancellationToken);
        }

        /// <summary>
        /// Retrieves the list of duplicate groups from the database cache.
        /// </summary>
        public List<DuplicateGroup> GetGroups(bool bypassThresholdFilter = false)
        {
            // The flag is passed through to the repository, which decides what filtering it skips.
            return _cacheService.LoadGroups(bypassThresholdFilter);
        }

        /// <summary>
        /// Persists a user decision regarding a duplicate group.
        /// </summary>
        public void SetGroupState(string groupId, bool ignored)
        {
            // Only the stored ignored flag changes; the group's members and files stay as they
            // are.
            _cacheService.SetIgnored(groupId, ignored);
        }

        /// <summary>
        /// Deletes all duplicate classification groups from cache.
        /// </summary>
        public void ClearGroups()
        {
            _cacheService.ClearGroups();
        }

        /// <summary>
        /// Performs the physical deletion of duplicate families of a specific group via Recycle Bin
        /// and removes their database records.
        /// </summary>
        public DuplicateDeleteResult DeleteGroup(DuplicateGroup group)
        {
            var result = new DuplicateDeleteResult();
            
            // A group needs at least two members before anything can be deleted; otherwise the
            // result carries an error message and Success stays false.
            if (group == null || group.Members == null || group.Members.Count <= 1)
            {
                result.ErrorMessage = LocalizationHelper.T("RalroLix.FamilyManager.Duplicates.Service.Error.InvalidGroupOrNotDuplicate");
                return result;
            }

            // The suggested primary is the copy that is kept; only members with a different
            // FamilyId are deleted.
            var primary = group.SuggestedPrimary;
            if (primary == null)
            {
                result.ErrorMessage = LocalizationHelper.T("RalroLix.FamilyManager.Duplicates.Service.Error.NoPrimarySelected");
                return result;
            }

            result.PrimaryFamilyName = primary.FamilyName;
            result.PrimaryFilePath = primary.FilePath;

            // Obtener todos los miembros de la familia que NO son el primario
            var duplicates = group.Members
                .Where(m => m.Family != null && m.Family.FamilyId != primary.FamilyId)
                .ToList();

            // Rutas locales de archivos
            var filesToRecycle = duplicates
                .Select(m => m.Family.FilePath)
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();

            // Ids de familias en BD
            var idsToDelete = duplicates
                .Select(m => m.Family.FamilyId)
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();

            // 1. Enviar archivos a la Papelera de Windows
            // When the files could not be moved, the thumbnails, rows and group all stay.
            if (!RecycleBinHelper.SendToRecycleBin(filesToRecycle))
            {
                result.FailedFilePaths.AddRange(filesToRecycle);
                result.ErrorMessage = "The files could not be moved to the Recycle Bin.";
                return result;
            }
            // DeletedFilePaths lists every path given to the recycle helper.
            result.DeletedFilePaths.AddRange(filesToRecycle);
            // Counts non-primary members with a family, including any that have no file path.
            result.DeletedCount = duplicates.Count;

            // 2. Limpiar miniaturas
            foreach (var dup in duplicates)
            {
                // Thumbnail deletion failures are silently ignored, so a locked thumbnail never
                // stops the database and cache cleanup.
                if (!string.IsNullOrEmpty(dup.Family.ThumbnailPath) && File.Exists(dup.Family.ThumbnailPath))
                {
                    try { File.Delete(dup.Family.ThumbnailPath); } catch { }
                }
            }

            // 3. Eliminar familias de la base de datos
            _dbService.DeleteFamilies(idsToDelete);

            // 4. Eliminar grupo individual en la caché persistente
            _cacheService.RemoveFamilies(new[] { group.GroupId }, idsToDelete);

            // Success is false with no error message when every member shares the primary's
            // FamilyId.
            result.Success = result.DeletedCount > 0;
            return result;
        }

        /// <summary>
        /// Performs the physical deletion of duplicate families for all or a subset of duplicate groups
        /// via Recycle Bin and removes their database records and cache entries in bulk.
        /// </summary>
        public DuplicateDeleteResult DeleteGroups(List<DuplicateGroup> groups = null)
        {
            var result = new DuplicateDeleteResult();
            // With null, targets the cached groups, read without the bypass, that are Exact tier
            // or have an average similarity of at least 1.0; a list that is passed in is used as
            // it is.
            List<DuplicateGroup> targetGroups = groups ?? this.GetGroups(false).Where(g => g.Tier == DuplicateClassificationTier.Exact || g.AverageSimilarity >= 1.0).ToList();

            // A passed empty list also ends here, with the no-groups message and Success false.
            if (targetGroups == null || targetGroups.Count == 0)
            {
                result.ErrorMessage = LocalizationHelper.T("RalroLix.FamilyManager.Duplicates.Service.Error.NoGroupsAvailable");
                return result;
            }

            var filesToRecycle = new List<string>();
            var idsToDelete = new List<string>();
            var groupIdsToDelete = new List<string>();

            foreach (var group in targetGroups)
            {
                var primary = group.SuggestedPrimary;
                // A group without a suggested primary is skipped completely: none of its files are
                // recycled and its cache entry stays.
                if (primary == null) continue;

                // The group is recorded before its members are checked, so its cache entry is
                // removed even if no member qualifies for deletion.
                groupIdsToDelete.Add(group.GroupId);

                var duplicates = group.Members
                    .Where(m => m.Family != null && m.Family.FamilyId != primary.FamilyId)
                    .ToList();

                foreach (var dup in duplicates)
                {
                    if (!string.IsNullOrEmpty(dup.Family.FilePath))
                    {
                        // Paths from all groups are gathered so the Recycle Bin is called once for
                        // the whole batch.
                        filesToRecycle.Add(dup.Family.FilePath);
                    }
                    if (!string.IsNullOrEmpty(dup.Family.FamilyId))
                    {
                        idsToDelete.Add(dup.Family.FamilyId);
                    }
                    // Eliminar miniatura
                    if (!string.IsNullOrEmpty(dup.Family.ThumbnailPath) && File.Exists(dup.Family.ThumbnailPath))
                    {
                        // Thumbnails are deleted during collection, before any family file is
                        // recycled or any database row is removed.
                        try { File.Delete(dup.Family.ThumbnailPath); } catch { }
                    }
                }
            }

            // 1. Recycle Bin en lote
            // When the files could not be moved, the rows and groups all stay.
            if (!RecycleBinHelper.SendToRecycleBin(filesToRecycle))
            {
                result.FailedFilePaths.AddRange(filesToRecycle);
                result.ErrorMessage = "The files could not be moved to the Recycle Bin.";
                return result;
            }
            result.DeletedFilePaths.AddRange(filesToRecycle);
            // Unlike DeleteGroup, this counts collected file paths, so members without a FilePath
            // add nothing to DeletedCount.
            result.DeletedCount = filesToRecycle.Count;

            // 2. Borrado masivo en BD
            _dbService.DeleteFamilies(idsToDelete);

            // 3. Borrado masivo en caché persistente
            _cacheService.RemoveFamilies(groupIdsToDelete, idsToDelete);

            // Success needs at least one recycled path; groups whose duplicates have no file paths
            // still have their database rows and cache entries removed.
            result.Success = result.DeletedCount > 0;
            return result;
        }
    }
}
