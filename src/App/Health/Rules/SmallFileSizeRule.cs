/*
 * Flags a family whose recorded file size is positive but below 10240. The issue is raised as an
 * Error in the Geometry category, which costs 25 points there.
 */
using System.Collections.Generic;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Health.Models;
using Resources2;

namespace App.Health.Rules;

public class SmallFileSizeRule : HealthRule
{
    public string RuleId => Messages.ksm();
    public string Name => Messages.ksn();
    public IssueCategory Category => IssueCategory.Geometry;
    public IssueSeverity DefaultSeverity => IssueSeverity.Warning;
    public string Description => Messages.kso();
    public bool IsEnabled { get; set; } = true;

    public bool IsApplicable(FamilyHealthContext context) => context?.Family != null;

    public List<FamilyHealthIssue> Evaluate(FamilyHealthContext context)
    {
        var issues = new List<FamilyHealthIssue>();

        // A size of zero or less is excluded, so a family with no recorded size raises nothing. A
        // size of 10239 triggers the issue, while 10240 does not.
        if (context.Family.FileSize > 0 && context.Family.FileSize < 10240)
        {
            issues.Add(new FamilyHealthIssue
            {
                RuleId = RuleId,
                Category = Category,
                Severity = IssueSeverity.Error,
                Title = Messages.ksp(),
                Description = Messages.ksq(),
                Recommendation = Messages.ksr(),
                AffectedObject = Messages.kss(),
                AffectedName = context.Family.FamilyName
            });
        }

        return issues;
    }
}
