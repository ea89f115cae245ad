/*
 * Runs each health rule against one family context in list order and hands every collected issue
 * to the scorer. A disabled rule, or one that reports itself not applicable, counts as skipped. A
 * rule that throws becomes a Warning issue in its own category and counts as executed, so one
 * failing rule never stops the rest. The stopwatch times only the rule loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using App.Health.Rules;
using RalroLix.FamilyManager.Health.Models;
using Resources2;

namespace App.FamilyAnalysis;

public class HealthAnalyzer
{
    private readonly List<HealthRule> rules;
    private readonly HealthScorer scorer;

    /// <summary>
    /// When an argument is null, the analyzer falls back to a default scorer and a fixed list of
    /// thirteen rules. A supplied list is kept as the same reference.
    /// </summary>
    public HealthAnalyzer(List<HealthRule> rules = null, HealthScorer scorer = null)
    {
        this.scorer = scorer ?? new HealthScorer();
        this.rules = rules ?? new List<HealthRule>
        {
            new MissingFileRule(), new CategoryRule(), new NestedFamilyLimitRule(), new DuplicateParameterRule(),
            new BlankParameterNameRule(), new MissingRequiredParameterRule(), new DuplicateTypeNameRule(), new MissingTypesRule(),
            new FamilyFileSizeRule(), new TypeCountRule(), new FamilyNamingRule(), new OutdatedRevitVersionRule(), new SmallFileSizeRule()
        };
    }

    public FamilyHealthResult Analyze(FamilyHealthContext context)
    {
        // With no context or no family, the analyzer runs no rules and returns score 0, status
        // Critical, an empty issue list and zero rule counts.
        if (context?.Family == null)
        {
            return new FamilyHealthResult { OverallScore = 0, Status = HealthStatus.Critical };
        }

        var stopwatch = Stopwatch.StartNew();
        var issues = new List<FamilyHealthIssue>();
        var executed = 0;
        var skipped = 0;

        foreach (var rule in rules)
        {
            if (!rule.IsEnabled)
            {
                skipped++;
                continue;
            }

            try
            {
                if (rule.IsApplicable(context))
                {
                    var ruleIssues = rule.Evaluate(context);
                    // A rule returning null or an empty list adds no issues but still counts as
                    // executed.
                    if (ruleIssues != null && ruleIssues.Count > 0)
                        issues.AddRange(ruleIssues);
                    executed++;
                }
                else
                {
                    skipped++;
                }
            }
            catch (Exception ex)
            {
                // The exception's message goes into the Description. As a Warning, this issue
                // costs 12 points in the rule's category.
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = rule.RuleId,
                    Category = rule.Category,
                    Severity = IssueSeverity.Warning,
                    Title = Messages.jld() + rule.Name,
                    Description = Messages.jle() + ex.Message,
                    Recommendation = Messages.jlf()
                });
                executed++;
            }
        }

        stopwatch.Stop();
        return scorer.BuildResult(context.Family.FamilyId, issues, stopwatch.Elapsed, executed, skipped);
    }
}
