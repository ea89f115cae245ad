/*
 * Audits every family loaded in a project by matching each one against a library snapshot, giving
 * it version, health, duplicate and usage statuses, running the audit rules over it, and then
 * counting the results into a summary that ProjectScorer turns into a 0–100 score. Duplicate
 * detection runs once over the whole list before the per-family loop, because it compares names
 * across families, and each family then looks up its own count by name. The library snapshot and
 * the stored key values are also loaded once and shared by every match. The finished result is
 * saved through the audit repository before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.Health.Rules
{
    /// <summary>
    /// Orquestra o processo de Auditoria de Projeto comparando as famílias carregadas na Revit (.rfa loaded) com a Biblioteca Corporativa.
    /// </summary>
    public class ProjectAuditor : IProjectAuditService
    {
        private readonly FamilyRepository _familyRepository;
        private readonly FamilyHealthChecker _healthChecker;
        private readonly IDuplicateService _duplicateService;
        private readonly AuditReporter _reporter;
        private readonly AuditRepository _auditRepository;
        private readonly FindingAggregator _findingAggregator;

        /// <summary>
        /// The family and audit repositories fall back to new instances when null. The health
        /// checker may stay null, in which case Audit derives health status from the library score
        /// alone. One FindingAggregator is built here and reused for every family of every audit.
        /// </summary>
        public ProjectAuditor(
            FamilyRepository familyRepository,
            FamilyHealthChecker healthChecker,
            IDuplicateService duplicateService,
            AuditReporter reporter,
            AuditRepository auditRepository = null)
        {
            _familyRepository = familyRepository ?? new FamilyRepository();
            _healthChecker = healthChecker;
            _duplicateService = duplicateService;
            _reporter = reporter;
            _auditRepository = auditRepository ?? new AuditRepository();
            _findingAggregator = new FindingAggregator();
        }

        /// <summary>
        /// Executa a análise de auditoria para o projeto carregado.
        /// </summary>
        public ProjectAuditResult Audit(
            ProjectDocumentIdentity projectIdentity,
            System.Collections.Generic.List<ProjectFamilyInfo> loadedFamilies)
        {
            // Duration covers library loading and rule evaluation but not the save, because it is
            // set before SaveAuditResult runs.
            var stopwatch = Stopwatch.StartNew();

            // A null identity is replaced by an empty one, so the later read of
            // ProjectIdentity.RevitVersion in this method has an object to read from.
            var auditResult = new ProjectAuditResult
            {
                ProjectIdentity = projectIdentity ?? new ProjectDocumentIdentity(),
                AuditedAt = System.DateTime.Now
            };

            // With no families, the result is returned without family results, findings or a
            // summary, and nothing is saved.
            if (loadedFamilies == null || loadedFamilies.Count == 0)
            {
                stopwatch.Stop();
                auditResult.Duration = stopwatch.Elapsed;
                return auditResult;
            }

            // Carregar biblioteca para comparação
            var librarySnapshot = _familyRepository.GetAllFamilies() ?? new System.Collections.Generic.List<FamilyItem>();
            
            // These stored key values are passed to FamilyMatcher together with the snapshot for
            // every family.
            var libraryPaths = _auditRepository.LoadKeyValues();

            // Detectar duplicatas dentro do projeto
            var duplicateGroups = DetectDuplicateFamiliesInProject(loadedFamilies);

            var resultList = new System.Collections.Generic.List<ProjectFamilyAuditResult>();
            var allFindings = new System.Collections.Generic.List<ProjectAuditFinding>();

            foreach (var loadedFam in loadedFamilies)
            {
                // LoadedTypeCount is 1 when TypeNames is null, while TypeNames itself becomes an
                // empty list. Usage is Used for one or more placed instances and NotPlaced for
                // zero.
                var famResult = new ProjectFamilyAuditResult
                {
                    SessionId = auditResult.SessionId,
                    FamilyId = loadedFam.FamilyId,
                    FamilyName = loadedFam.Name,
                    Category = loadedFam.Category,
                    LoadedTypeCount = loadedFam.TypeNames?.Count ?? 1,
                    TypeNames = loadedFam.TypeNames ?? new System.Collections.Generic.List<string>(),
                    PlacedInstances = loadedFam.PlacedInstances,
                    UsageStatus = loadedFam.PlacedInstances > 0 ? FamilyUsageStatus.Used : FamilyUsageStatus.NotPlaced
                };

                // 1. Matchear com a biblioteca
                var (libStatus, bestMatch, confidence) = FamilyMatcher.FindBestMatch(loadedFam, librarySnapshot, libraryPaths);

                famResult.LibraryMatchStatus = libStatus;
                famResult.MatchedLibraryFamily = bestMatch;
                famResult.MatchConfidence = confidence;

                // Determinar status de versão atualizável
                if (bestMatch != null)
                {
                    // Se a versão da biblioteca for maior que o projeto -> Best version available
                    if (int.TryParse(bestMatch.RevitVersion, out int libVer) && int.TryParse(auditResult.ProjectIdentity.RevitVersion, out int projVer) && libVer > projVer)
                    {
                        // This branch is reached only when both version strings parse as integers
                        // and the library's is higher, for example library "2025" against project
                        // "2024". A non-numeric version on either side gives UpToDate.
                        // CannotCompare is kept for families with no match.
                        famResult.VersionStatus = FamilyVersionStatus.OutdatedNewerVersionAvailable;
                    }
                    else
                    {
                        famResult.VersionStatus = FamilyVersionStatus.UpToDate;
                    }
                }
                else
                {
                    famResult.VersionStatus = FamilyVersionStatus.CannotCompare;
                }

                // 2. Realizar probabilidade de parecer de saúde delegando ao analisador central!
                // O `matched` é o `bestMatch` (FamilyItem da biblioteca corporativa)!
                if (bestMatch != null)
                {
                    // A matched family takes its score from the library item, not from the loaded
                    // copy. The checker's status wins when there is one; otherwise a score of 80
                    // or more counts as Excellent and anything lower as Critical.
                    famResult.HealthScore = bestMatch.HealthScore;
                    famResult.HealthResult = _healthChecker?.AnalyzeFamily(bestMatch, false);
                    
                    famResult.HealthStatus = famResult.HealthResult != null ? famResult.HealthResult.Status : (bestMatch.HealthScore >= 80 ? HealthStatus.Excellent : HealthStatus.Critical);
                }
                else
                {
                    // Fallback de saúde para famílias sem match: estima baseado em heurísticas básicas
                    famResult.HealthScore = famResult.TypeNames.Count > 0 ? 85 : 70;
                    // An unmatched family gets an estimated score of 85 (Excellent) if any type
                    // name was collected, otherwise 70 (Critical), so such a family is later
                    // counted among health issues.
                    famResult.HealthStatus = famResult.HealthScore >= 80 ? HealthStatus.Excellent : HealthStatus.Critical;
                }

                // 3. Checar Duplicatas (no projeto)
                if (duplicateGroups.TryGetValue(loadedFam.Name, out int dupCount) && dupCount > 1)
                {
                    // The count includes the family itself, so 2 means one look-alike in the same
                    // category. Because the lookup is by name and case-insensitive, families
                    // sharing a name get the same count.
                    famResult.DuplicateStatus = DuplicateStatus.PossibleDuplicate;
                    famResult.DuplicateCandidatesCount = dupCount;
                }
                else
                {
                    famResult.DuplicateStatus = DuplicateStatus.NoDuplicate;
                }

                // Engine de Recomendações
                var findings = _findingAggregator.CollectFindings(famResult);
                // Rules run only after every status above is set, since they read the finished
                // family result. Their findings are kept both on the family and in the
                // project-wide list.
                famResult.Findings = findings;
                allFindings.AddRange(findings);

                resultList.Add(famResult);
            }

            auditResult.FamilyResults = resultList;
            auditResult.AllFindings = allFindings;

            // Calcular o Resumo e Score Geral do Projeto
            var summary = new ProjectAuditSummary
            {
                TotalLoaded = resultList.Count,
                TotalUsed = resultList.Count(r => r.UsageStatus == FamilyUsageStatus.Used),
                TotalUnused = resultList.Count(r => r.UsageStatus == FamilyUsageStatus.NotPlaced),
                MatchedCount = resultList.Count(r => r.LibraryMatchStatus == LibraryMatchKind.ExactPathMatch || r.LibraryMatchStatus == LibraryMatchKind.ExactNameMatch),
                NotInLibraryCount = resultList.Count(r => r.LibraryMatchStatus == LibraryMatchKind.NotInLibrary),
                OutdatedCount = resultList.Count(r => r.VersionStatus == FamilyVersionStatus.OutdatedNewerVersionAvailable),
                DuplicateCount = resultList.Count(r => r.DuplicateStatus == DuplicateStatus.PossibleDuplicate),
                HealthIssuesCount = resultList.Count(r => r.HealthScore < 70 || r.HealthStatus == HealthStatus.Critical || r.HealthStatus == HealthStatus.Error),
                DeprecatedCount = resultList.Count(r => string.Equals(r.StandardsStatus, FamilyManagerString.Get("FM.PA.591"), StringComparison.OrdinalIgnoreCase)),
                NeedsReviewCount = resultList.Count(r => r.HasIssues)
            };

            // MatchedCount takes only exact path and exact name matches, so other match kinds
            // count as neither matched nor NotInLibrary. HealthIssuesCount counts a score under 70
            // or a Critical or Error status. The score and explanations are written back into the
            // same summary.
            var (score, explanations) = ProjectScorer.ComputeScore(summary);
            summary.ProjectScore = score;
            summary.ScoreExplanations = explanations;

            auditResult.Summary = summary;
            stopwatch.Stop();
            auditResult.Duration = stopwatch.Elapsed;

            // Persistência
            _auditRepository.SaveAuditResult(auditResult);

            return auditResult;
        }

        /// <summary>
        /// Identifica grupos com nomes iguais ou semelhantes carregados no mesmo projeto.
        /// </summary>
        private static Dictionary<string, int> DetectDuplicateFamiliesInProject(System.Collections.Generic.List<ProjectFamilyInfo> families)
        {
            // For each name that has look-alikes, returns 1 plus the number of other families in
            // its category that IsPossibleDuplicate accepts; names with none are left out.
            // Families are compared only within a category, grouped case-insensitively, and every
            // pair is tested both ways, so the work grows with the square of the category size.
            // For example, Door, Door_old and Door copy in one category each get 3. If a name
            // occurs in several categories, the count written last is kept.
            var dict = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

            var grouped = families.GroupBy(f => f.Category, System.StringComparer.OrdinalIgnoreCase);
            foreach (var catGroup in grouped)
            {
                var items = catGroup.ToList();
                for (int i = 0; i < items.Count; i++)
                {
                    int score = 1;
                    for (int j = 0; j < items.Count; j++)
                    {
                        if (i == j) continue;

                        if (IsPossibleDuplicate(items[i].Name, items[j].Name))
                        {
                            score++;
                        }
                    }
                    if (score > 1)
                    {
                        dict[items[i].Name] = score;
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Retorna verdadeiro se as famílias parecerem duplicatas comuns (versões _old, cópia, etc).
        /// </summary>
        private static bool IsPossibleDuplicate(string nameA, string nameB)
        {
            if (string.IsNullOrEmpty(nameA) || string.IsNullOrEmpty(nameB))
                return false;

            // Names are compared trimmed and lower-cased. A null or empty name never counts as a
            // duplicate.
            var clean1 = nameA.Trim().ToLowerInvariant();
            var clean2 = nameB.Trim().ToLowerInvariant();

            if (clean1 == clean2) return true;

            // Remover sufixos comuns
            var stripped1 = Regex.Replace(clean1, @"[_\-\s]+(old|copy|final|fin|backup|bak|novo|new|v\d+|\d{4}|\(\d+\))$", "");
            var stripped2 = Regex.Replace(clean2, @"[_\-\s]+(old|copy|final|fin|backup|bak|novo|new|v\d+|\d{4}|\(\d+\))$", "");

            // Stripped stems of four or more characters that are equal, or where one starts with
            // the other, count as duplicates; for example, "wall" and "walls" match by prefix.
            if (stripped1.Length >= 4 && stripped1 == stripped2)
                return true;

            if (stripped1.Length >= 4 && stripped2.Length >= 4)
            {
                if (stripped1.StartsWith(stripped2) || stripped2.StartsWith(stripped1))
                    return true;
            }

            // Levenshtein distance
            int maxLen = Math.Max(clean1.Length, clean2.Length);
            if (maxLen > 0)
            {
                // Edit distance is measured on the cleaned names before stripping and is scaled by
                // the longer length. For example, two 10-character names 3 edits apart give 1 −
                // 3/10 = 0.70, which just passes.
                int dist = FamilyMatcher.LevenshteinDistance(clean1, clean2);
                double similarity = 1.0 - (double)dist / maxLen;
                if (similarity >= 0.70)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Records the audit id with the file path through the audit repository.
        /// </summary>
        public void Log(string auditId, string filePath)
        {
            _auditRepository.AppendLogEntry(auditId, filePath);
        }

        /// <summary>
        /// This overload takes only the id and calls RemoveByKey on the repository with it.
        /// </summary>
        public void Log(string auditId)
        {
            _auditRepository.RemoveByKey(auditId);
        }
    }
}
