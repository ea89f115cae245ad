/*
 * Turns an audit summary into a 0–100 project score built from six weighted parts: library match
 * 25, health 25, no duplicates 20, up to date 15, in use 10 and not deprecated 5. Each part is
 * scaled down by the share of loaded families that fail it. Every part except the deprecated one
 * always adds a localized explanation, and the score and explanations are returned together as a
 * tuple.
 */
using System;
using System.Collections.Generic;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Calcula o score consolidado de auditoria de família carregada (Project Audit Score) a partir de 0 a 100.
    /// </summary>
    public class ProjectScorer
    {
        public static (int score, List<string> explanations) ComputeScore(ProjectAuditSummary summary)
        {
            var explanations = new List<string>();

            // A null or empty summary scores a full 100 with a single explanation, which also
            // keeps every later division away from a zero TotalLoaded.
            if (summary == null || summary.TotalLoaded == 0)
                return (100, new List<string> { FamilyManagerString.Get("FM.PA.203") });

            // 1. Pesos e Valores Iniciais
            // Conformidade com biblioteca: 25 pontos
            double complianceRatio = (double)summary.MatchedCount / summary.TotalLoaded;
            // Compliance is linear in the matched share: 8 of 10 matched gives 0.8 × 25 = 20. The
            // 90% and 70% thresholds only choose which explanation is added.
            double complianceScore = complianceRatio * 25.0;
            
            if (complianceRatio >= 0.90)
                explanations.Add(string.Format(FamilyManagerString.Get("FM.PA.546"), Math.Round(complianceRatio * 100)));
            else if (complianceRatio >= 0.70)
                explanations.Add(string.Format(FamilyManagerString.Get("FM.PA.547"), Math.Round(complianceRatio * 100)));
            else
                explanations.Add(string.Format(FamilyManagerString.Get("FM.PA.548"), Math.Round(complianceRatio * 100), summary.NotInLibraryCount));


            // Saúde das Famílias: 25 pontos
            double healthScore = 25.0;
            double healthPenalty = 0.0;
            if (summary.HealthIssuesCount > 0)
            {
                // Health loses only 80% of the issue share, so while issues do not outnumber
                // loaded families it keeps at least 5 of its 25 points. For example, 2 issues in
                // 10 give a penalty of 0.16 and 21 points.
                healthPenalty = ((double)summary.HealthIssuesCount / summary.TotalLoaded) * 0.8;
                healthPenalty = Math.Min(healthPenalty, 1.0);
                healthScore *= (1.0 - healthPenalty);
            }
            
            if (summary.HealthIssuesCount == 0)
                explanations.Add(FamilyManagerString.Get("FM.PA.549"));
            else if (summary.HealthIssuesCount <= 5)
                explanations.Add(string.Format(FamilyManagerString.Get("FM.PA.550"), summary.HealthIssuesCount));
            else
                explanations.Add(string.Format(FamilyManagerString.Get("FM.PA.551"), summary.HealthIssuesCount));


            // Ausência de Duplicatas: 20 pontos
            double duplicateScore = 20.0;
            if (summary.DuplicateCount > 0)
            {
                // Duplicates, outdated families and deprecated families each lose points in direct
                // proportion to their share; for example, 2 duplicates in 10 leave 20 × 0.8 = 16.
                double dupPenalty = (double)summary.DuplicateCount / summary.TotalLoaded;
                dupPenalty = Math.Min(dupPenalty, 1.0);
                duplicateScore *= (1.0 - dupPenalty);
                explanations.Add(string.Format(FamilyManagerString.Get("FM.PA.551"), summary.DuplicateCount));
            }
            else
            {
                explanations.Add(FamilyManagerString.Get("FM.PA.552"));
            }


            // Ausência de Desatualizações: 15 pontos
            double outdatedScore = 15.0;
            if (summary.OutdatedCount > 0)
            {
                double upPenalty = (double)summary.OutdatedCount / summary.TotalLoaded;
                upPenalty = Math.Min(upPenalty, 1.0);
                outdatedScore *= (1.0 - upPenalty);
                explanations.Add(string.Format(FamilyManagerString.Get("FM.PA.553"), summary.OutdatedCount));
            }
            else
            {
                explanations.Add(FamilyManagerString.Get("FM.PA.554"));
            }


            // Famílias em Uso: 10 pontos
            double usageScore = 10.0;
            if (summary.TotalUnused > 0)
            {
                // Unused families cost only half their share; for example, 4 unused in 10 leave 10
                // × 0.8 = 8.
                double unusedPenalty = ((double)summary.TotalUnused / summary.TotalLoaded) * 0.5;
                unusedPenalty = Math.Min(unusedPenalty, 1.0);
                usageScore *= (1.0 - unusedPenalty);
                explanations.Add(string.Format(FamilyManagerString.Get("FM.PA.555"), summary.TotalUnused));
            }
            else
            {
                explanations.Add(FamilyManagerString.Get("FM.PA.556"));
            }


            // Famílias Deprecated/Arquivo Morto: 5 pontos
            double deprecyScore = 5.0;
            // Unlike the other parts, having no deprecated families adds no explanation.
            if (summary.DeprecatedCount > 0)
            {
                double deprecPenalty = (double)summary.DeprecatedCount / summary.TotalLoaded;
                deprecPenalty = Math.Min(deprecPenalty, 1.0);
                deprecyScore *= (1.0 - deprecPenalty);
                explanations.Add(string.Format(FamilyManagerString.Get("FM.PA.551"), summary.DeprecatedCount));
            }


            // Somatório Final
            int totalScore = (int)Math.Round(complianceScore + healthScore + duplicateScore + outdatedScore + usageScore + deprecyScore);
            // With the examples above and nothing outdated or deprecated, the parts sum to 20 + 21
            // + 16 + 15 + 8 + 5 = 85. The clamp keeps the rounded sum within 0 to 100.
            totalScore = Math.Max(0, Math.Min(100, totalScore));

            return (totalScore, explanations);
        }
    }
}
