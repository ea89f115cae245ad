/*
 * Turns a flat list of issues into a scored result. Each of the six categories starts at 100 and
 * loses a fixed penalty per issue. The weighted sum of the category scores, rounded and clamped to
 * 0–100, becomes the overall score, and any Critical issue caps it at 35. The overall score then
 * maps to a status band, and high category scores add positive factors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalroLix.FamilyManager.Health.Models;
using Resources2;

namespace App.FamilyAnalysis;

public class HealthScorer
{
    private readonly HealthScoringConfig config;

    public HealthScorer(HealthScoringConfig config = null)
    {
        this.config = config ?? new HealthScoringConfig();
    }

    /// <summary>
    /// Deduction reasons are appended category by category, in the order Structure, Parameters,
    /// Types, Geometry, Performance, Standards.
    /// </summary>
    public FamilyHealthResult BuildResult(string familyId, List<FamilyHealthIssue> issues, TimeSpan duration, int rulesExecuted, int rulesSkipped)
    {
        var scores = new HealthCategoryScores();
        var deductions = new List<string>();
        var positives = new List<string>();

        scores.Structure = ScoreCategory(issues, IssueCategory.Structure, deductions);
        scores.Parameters = ScoreCategory(issues, IssueCategory.Parameters, deductions);
        scores.Types = ScoreCategory(issues, IssueCategory.Types, deductions);
        scores.Geometry = ScoreCategory(issues, IssueCategory.Geometry, deductions);
        scores.Performance = ScoreCategory(issues, IssueCategory.Performance, deductions);
        scores.Standards = ScoreCategory(issues, IssueCategory.Standards, deductions);

        // Worked example with the default weights: one Error in Parameters gives 75, and one
        // Warning in Standards gives 88, with the rest at 100. That is 20+15+15+15+10+17.6 = 92.6,
        // which rounds to 93 (Excellent). Math.Round rounds halves to even, so 92.5 becomes 92.
        var overall = (int)Math.Round(
            scores.Structure * config.StructureWeight
            + scores.Parameters * config.ParametersWeight
            + scores.Types * config.TypesWeight
            + scores.Geometry * config.GeometryWeight
            + scores.Performance * config.PerformanceWeight
            + scores.Standards * config.StandardsWeight);

        // Custom weights could sum above 1 or go negative, so the value is clamped here.
        overall = Math.Max(0, Math.Min(100, overall));

        // The cap of 35 lies below the 40 cutoff, so any single Critical issue forces Critical
        // status however good the other categories are.
        if (issues.Any(issue => issue.Severity == IssueSeverity.Critical))
            overall = Math.Min(overall, 35);

        HealthStatus status;
        if (overall >= 90)
            status = HealthStatus.Excellent;
        else if (overall >= 75)
            status = HealthStatus.Good;
        else if (overall >= 60)
            status = HealthStatus.NeedsWork;
        else if (overall >= 40)
            status = HealthStatus.Poor;
        else
            status = HealthStatus.Critical;

        // Geometry never adds a positive factor. When no category qualifies, a single fallback
        // message is added so the list is never empty.
        if (scores.Structure >= 95) positives.Add(Messages.jlg());
        if (scores.Parameters >= 95) positives.Add(Messages.jlh());
        if (scores.Types >= 95) positives.Add(Messages.jli());
        if (scores.Performance >= 90) positives.Add(Messages.jlj());
        if (scores.Standards >= 90) positives.Add(Messages.jlk());
        if (positives.Count == 0) positives.Add(Messages.jll());

        return new FamilyHealthResult
        {
            FamilyId = familyId,
            OverallScore = overall,
            Status = status,
            CategoryScores = scores,
            Issues = issues,
            PositiveFactors = positives,
            DeductionReasons = deductions,
            RulesExecuted = rulesExecuted,
            RulesSkipped = rulesSkipped,
            AnalysisDuration = duration,
            AnalyzedAt = DateTime.Now
        };
    }

    /// <summary>
    /// Penalties per issue are 60 for Critical, 25 for Error, 12 for Warning and 4 for anything
    /// else. For example, one Error and two Warnings give 100-25-12-12 = 51. Two Criticals give
    /// -20, which clamps to 0. Issues in a category outside the six scored ones never affect any
    /// score.
    /// </summary>
    private int ScoreCategory(List<FamilyHealthIssue> issues, IssueCategory category, List<string> deductions)
    {
        var categoryIssues = issues.Where(i => i.Category == category).ToList();
        var score = 100;

        foreach (var issue in categoryIssues)
        {
            var penalty = issue.Severity switch
            {
                IssueSeverity.Critical => 60,
                IssueSeverity.Error => 25,
                IssueSeverity.Warning => 12,
                _ => 4
            };

            score -= penalty;
            // A reason is recorded for every issue, even after the score has already hit 0, so the
            // listed penalties can add up to more than 100.
            deductions.Add(Messages.jlm() + penalty + Messages.jln() + category + Messages.gao() + issue.Title);
        }

        return Math.Max(0, Math.Min(100, score));
    }
}
