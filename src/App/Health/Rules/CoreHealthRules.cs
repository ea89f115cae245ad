/*
 * Three health rules, each checking one condition of the family in a context and returning at most
 * one issue. Each rule takes its id, name and description from the message resources, reports in
 * the General category, and is enabled by default. A rule applies whenever the context has a
 * family. Evaluate reads context.Family without a null check, so callers must check IsApplicable
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Health.Models;
using Messages = Resources2.Messages;

namespace App.Health.Rules
{
    /// <summary>
    /// Raises a Critical issue when the family's file path is blank or no file exists at that path.
    /// </summary>
    public class MissingFileRule : HealthRule
    {
        public string RuleId => Messages.Rule1DescTitle();
        public string Name => Messages.Rule1Name();
        public IssueCategory Category => IssueCategory.General;
        public IssueSeverity DefaultSeverity => IssueSeverity.Critical;
        public string Description => Messages.Rule1Desc();

        public bool IsEnabled { get; set; } = true;

        public bool IsApplicable(FamilyHealthContext context)
        {
            return context?.Family != null;
        }

        public List<FamilyHealthIssue> Evaluate(FamilyHealthContext context)
        {
            var issues = new List<FamilyHealthIssue>();
            var path = context.Family.FilePath;

            // A blank path is caught before File.Exists is called. File.Exists also returns false
            // for paths that cannot be accessed, so those are reported as missing too. The
            // description appends the path as given, even when it is blank.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = this.RuleId,
                    Category = this.Category,
                    Severity = IssueSeverity.Critical,
                    Title = Messages.Rule1IssueTitle(),
                    Description = Messages.Rule1IssueDesc() + path,
                    Recommendation = Messages.Rule1IssueRec(),
                    AffectedObject = Messages.Lbl_HealthAffectedObject(),
                    AffectedName = context.Family.FamilyName,
                    Evidence = path
                });
            }

            return issues;
        }
    }

    /// <summary>
    /// Raises an issue when a family's category is missing, unknown or invalid. Only the first
    /// matching case is reported.
    /// </summary>
    public class CategoryRule : HealthRule
    {
        public string RuleId => Messages.Rule2DescTitle();
        public string Name => Messages.Rule2Name();
        public IssueCategory Category => IssueCategory.General;
        public IssueSeverity DefaultSeverity => IssueSeverity.Warning;
        public string Description => Messages.Rule2Desc();

        public bool IsEnabled { get; set; } = true;

        public bool IsApplicable(FamilyHealthContext context)
        {
            return context?.Family != null;
        }

        public List<FamilyHealthIssue> Evaluate(FamilyHealthContext context)
        {
            var issues = new List<FamilyHealthIssue>();
            var category = context.Family.Category;

            // A blank category, or one equal to the unknown label (ignoring case), gives an
            // Error-severity issue. AffectedName uses the unknowns label only when the category is
            // null; a whitespace category is passed through as it is.
            if (string.IsNullOrWhiteSpace(category) || category.Equals(Messages.Cat_Unknown(), StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = this.RuleId,
                    Category = this.Category,
                    Severity = IssueSeverity.Error,
                    Title = Messages.Rule2IssueTitle(),
                    Description = Messages.Rule2IssueDesc(),
                    Recommendation = Messages.Rule2IssueRec(),
                    AffectedObject = Messages.Lbl_HealthAffectedCategory(),
                    AffectedName = category ?? Messages.Lbl_HealthUnknowns()
                });
            }
            else if (category.Equals(Messages.Lbl_Invalid(), StringComparison.OrdinalIgnoreCase))
            {
                // The invalid label is checked only after the blank and unknown test fails, so one
                // family gets at most one category issue.
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = this.RuleId,
                    Category = this.Category,
                    Severity = IssueSeverity.Warning,
                    Title = Messages.Rule2InvalidTitle(),
                    Description = Messages.Rule2InvalidDesc(),
                    Recommendation = Messages.Rule2InvalidRec(),
                    AffectedObject = Messages.Lbl_HealthAffectedCategory(),
                    AffectedName = category
                });
            }

            return issues;
        }
    }

    /// <summary>
    /// Raises a Warning when a family holds more nested families than the standards profile allows.
    /// </summary>
    public class NestedFamilyLimitRule : HealthRule
    {
        public string RuleId => Messages.Rule3DescTitle();
        public string Name => Messages.Rule3Name();
        public IssueCategory Category => IssueCategory.General;
        public IssueSeverity DefaultSeverity => IssueSeverity.Warning;
        public string Description => Messages.Rule3Desc();

        public bool IsEnabled { get; set; } = true;

        public bool IsApplicable(FamilyHealthContext context)
        {
            return context?.Family != null;
        }

        public List<FamilyHealthIssue> Evaluate(FamilyHealthContext context)
        {
            var issues = new List<FamilyHealthIssue>();
            // Without a standards profile, the limit defaults to 6.
            var maxNested = context.Standards?.MaxNestedFamilies ?? 6;

            // The test is strictly greater-than. With a limit of 6, a family with 6 nested
            // families passes and one with 7 is flagged; the description then includes both 7 and
            // 6.
            if (context.Family.NestedFamilyCount > maxNested)
            {
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = this.RuleId,
                    Category = this.Category,
                    Severity = IssueSeverity.Warning,
                    Title = Messages.Rule3IssueTitle(),
                    Description = $"{Messages.Rule3IssueDescPrefix()}{context.Family.NestedFamilyCount}{Messages.Rule3IssueDescMiddle()}{maxNested}{Messages.Msg_ClosingSuffix()}",
                    Recommendation = Messages.Rule3IssueRec(),
                    AffectedObject = Messages.Lbl_NestedFamilies(),
                    AffectedName = $"{context.Family.NestedFamilyCount}{Messages.Msg_TotalNestedSuffix()}",
                    Evidence = $"{Messages.Msg_NestedCountPrefix()}{context.Family.NestedFamilyCount}"
                });
            }

            return issues;
        }
    }
}
