/*
 * Flags a family saved in a Revit version older than the profile's minimum supported year, as a
 * Warning in the Standards category. It raises at most one issue per family.
 */
using System.Collections.Generic;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Health.Models;
using Resources2;

namespace App.Health.Rules;

public class OutdatedRevitVersionRule : HealthRule
{
    public string RuleId => Messages.ksf();
    public string Name => Messages.ksg();
    public IssueCategory Category => IssueCategory.Standards;
    public IssueSeverity DefaultSeverity => IssueSeverity.Warning;
    public string Description => Messages.ksh();
    public bool IsEnabled { get; set; } = true;

    public bool IsApplicable(FamilyHealthContext context) => context?.Family != null;

    public List<FamilyHealthIssue> Evaluate(FamilyHealthContext context)
    {
        var issues = new List<FamilyHealthIssue>();

        // RevitVersion must parse as a whole integer such as "2019"; an empty or non-numeric value
        // produces no issue.
        if (int.TryParse(context.Family.RevitVersion, out var version))
        {
            // A null profile falls back to 2020, the same as the profile's default. For example,
            // version 2019 against a minimum of 2020 raises the warning, while 2020 itself does
            // not.
            var minYear = context.Standards?.MinSupportedRevitYear ?? 2020;
            if (version < minYear)
            {
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = RuleId,
                    Category = Category,
                    Severity = IssueSeverity.Warning,
                    Title = Messages.ksi() + version + Messages.fzg(),
                    Description = Messages.ksj() + version + Messages.ksk() + minYear + Messages.gmy(),
                    Recommendation = Messages.ksl(),
                    AffectedObject = Messages.kcp(),
                    AffectedName = Messages.kco() + version
                });
            }
        }

        return issues;
    }
}
