/*
 * Checks family health by running the analyzer engine on a context built from the family's types,
 * parameters and the active standards profile. Each result is saved to the result store and its
 * score is written back onto the family. Single-family calls reuse a stored result unless told to
 * re-analyze. Batch runs force re-analysis on a worker thread and report progress in steps. The
 * standards profile is loaded from the store at construction and saved again whenever it is
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Health.Models;
using RalroLix.FamilyManager.Models;
using Messages = Resources2.Messages;

namespace App.Health.Rules
{
    public class HealthAnalysisService : FamilyHealthChecker
    {
        private readonly FamilyRepository _repository;
        private readonly FamilyHealthRepository _resultStore;
        private readonly HealthAnalyzer _engine;
        private readonly StandardsProfileProvider _profileStore;

        public HealthAnalysisService()
            : this(null, null)
        {
        }

        public HealthAnalysisService(FamilyRepository repository, FamilyHealthRepository resultStore)
        {
            _repository = repository ?? new FamilyRepository();
            _resultStore = resultStore ?? new FamilyHealthRepository();
            _engine = new HealthAnalyzer(null, null);
            _profileStore = new StandardsProfileProvider();
            // The profile is read once here. Later analyses use the in-memory copy until
            // SetStandardsProfile replaces it.
            _profileStore.ActiveProfile = _resultStore.LoadStandardsProfile();
        }

        public FamilyHealthResult AnalyzeFamily(FamilyItem family, bool forceReanalyze = false)
        {
            if (family == null)
            {
                // A null family returns a failed result with score 0 instead of throwing. Nothing
                // is saved.
                return new FamilyHealthResult { OverallScore = 0, Status = HealthStatus.Failed };
            }

            if (!forceReanalyze)
            {
                var cached = _resultStore.LoadResult(family.FamilyId);
                // A stored result is reused only if its AnalysisVersion is 2 or higher. An older
                // or missing result leads to a fresh analysis.
                if (cached != null && cached.AnalysisVersion >= 2)
                {
                    return cached;
                }
            }

            var types = _repository.GetFamilyTypes(family.FamilyId);
            var parameters = _repository.GetFamilyParameters(family.FamilyId);

            var context = new FamilyHealthContext
            {
                Family = family,
                Types = types,
                Parameters = parameters,
                Standards = _profileStore.ActiveProfile
            };

            var result = _engine.Analyze(context);
            // The result is saved before its score is copied onto the family, so the store and the
            // in-memory item hold the same score.
            _resultStore.SaveResult(result);
            family.HealthScore = result.OverallScore;

            return result;
        }

        public async Task<int> AnalyzeFamiliesAsync(
            List<FamilyItem> families,
            IProgress<ScanProgressReport> progress = null,
            CancellationToken cancellationToken = default)
        {
            if (families == null || families.Count == 0) return 0;

            int processed = 0;

            // The whole loop runs on a thread-pool thread. The token is checked before each
            // family, so a cancel takes effect between families, and the
            // OperationCanceledException reaches the caller.
            await Task.Run(() =>
            {
                foreach (var family in families)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    AnalyzeFamily(family, forceReanalyze: true);
                    processed++;

                    // Progress is reported every tenth family and after the last one. Example:
                    // with 25 families, reports come at 10, 20 and 25.
                    if (processed % 10 == 0 || processed == families.Count)
                    {
                        progress?.Report(new ScanProgressReport
                        {
                            TotalFiles = families.Count,
                            ProcessedFiles = processed,
                            StatusMessage = $"{Messages.Msg_HealthAnalyzedPrefix()}{processed}{Messages.Msg_CountSeparator()}{families.Count}{Messages.Msg_HealthAnalyzedSuffix()}"
                        });
                    }
                }
            }, cancellationToken);

            return processed;
        }

        public Dictionary<HealthStatus, int> GetIssueCountsBySeverity()
        {
            return _resultStore.CountByStatus();
        }

        public HealthStandardsProfile GetStandardsProfile()
        {
            return _profileStore.ActiveProfile;
        }

        /// <summary>
        /// The new profile takes effect in memory at once and is also persisted. Later analyses and
        /// newly built services use it.
        /// </summary>
        public void SetStandardsProfile(HealthStandardsProfile profile)
        {
            _profileStore.ActiveProfile = profile;
            _resultStore.SaveStandardsProfile(profile);
        }
    }
}
