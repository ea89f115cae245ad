/*
 * Holds a batch of health rules that each inspect one FamilyHealthContext and return a list of
 * FamilyHealthIssue findings. Every rule follows the same two-step contract: IsApplicable checks
 * that the context pieces it reads are present, and Evaluate then reads those pieces without
 * further null checks, so a caller must only call Evaluate after IsApplicable returned true.
 * Rules keep no state between calls apart from IsEnabled, so one instance can be reused across
 * families. Thresholds and required lists come from ctx.Standards, with numeric defaults where it
 * is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Health.Models;
using RalroLix.FamilyManager.Models;

namespace App.Health.Rules
{
    /// <summary>
    /// Flags parameter names that occur more than once after trimming, compared case-insensitively,
    /// emitting one Error issue per repeated name.
    /// </summary>
    public class DuplicateParameterRule : HealthRule
    {
        public string RuleId => Resources2.Messages.R05;
        public string Name => Resources2.Messages.R06;
        public IssueCategory Category => IssueCategory.Parameters;
        public IssueSeverity DefaultSeverity => IssueSeverity.Error;
        public string Description => Resources2.Messages.R07;
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Requires a non-empty parameter list, so Evaluate never sees a null or empty
        /// collection.
        /// </summary>
        public bool IsApplicable(FamilyHealthContext ctx) => ctx?.Parameters != null && ctx.Parameters.Count > 0;

        public List<FamilyHealthIssue> Evaluate(FamilyHealthContext ctx)
        {
            var issues = new List<FamilyHealthIssue>();

            // Names are trimmed and grouped with an OrdinalIgnoreCase comparer, so "Width", "
            // width" and "WIDTH" form one group of three; null and whitespace-only names end up
            // with a null or empty key and are dropped here, leaving blanks to
            // BlankParameterNameRule.
            var duplicates = ctx.Parameters
                .GroupBy(p => p.ParameterName?.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrEmpty(g.Key) && g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            foreach (var paramName in duplicates)
            {
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = RuleId,
                    Category = Category,
                    Severity = IssueSeverity.Error,
                    Title = Resources2.Messages.R08 + paramName + Resources2.Messages.R09,
                    Description = Resources2.Messages.R10 + paramName + Resources2.Messages.R11,
                    Recommendation = Resources2.Messages.R12,
                    AffectedObject = Resources2.Messages.R13,
                    AffectedName = paramName,
                    Evidence = Resources2.Messages.R14 + ctx.Parameters.Count(p => string.Equals(p.ParameterName?.Trim(), paramName, StringComparison.OrdinalIgnoreCase))
                });
            }
            return issues;
        }
    }

    /// <summary>
    /// Reports blank parameter names as a single aggregated Warning rather than one issue per blank
    /// parameter.
    /// </summary>
    public class BlankParameterNameRule : HealthRule
    {
        public string RuleId => Resources2.Messages.R15;
        public string Name => Resources2.Messages.R16;
        public IssueCategory Category => IssueCategory.Parameters;
        public IssueSeverity DefaultSeverity => IssueSeverity.Warning;
        public string Description => Resources2.Messages.R17;
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// An empty parameter list still applies, but then the count is zero and no issue is
        /// produced.
        /// </summary>
        public bool IsApplicable(FamilyHealthContext ctx) => ctx?.Parameters != null;

        public List<FamilyHealthIssue> Evaluate(FamilyHealthContext ctx)
        {
            var issues = new List<FamilyHealthIssue>();
            // IsNullOrWhiteSpace treats null, empty and spaces-only names all as blank, so three
            // such parameters yield one issue whose description carries 3.
            int emptyNameCount = ctx.Parameters.Count(p => string.IsNullOrWhiteSpace(p.ParameterName));

            if (emptyNameCount > 0)
            {
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = RuleId,
                    Category = Category,
                    Severity = IssueSeverity.Warning,
                    Title = Resources2.Messages.R18,
                    Description = Resources2.Messages.R19 + emptyNameCount + Resources2.Messages.R20,
                    Recommendation = Resources2.Messages.R21,
                    AffectedObject = Resources2.Messages.R13,
                    AffectedName = Resources2.Messages.R22
                });
            }
            return issues;
        }
    }

    /// <summary>
    /// Compares the family's parameters against the list of required names that Standards keeps for
    /// the family's category, emitting one Warning per missing name.
    /// </summary>
    public class MissingRequiredParameterRule : HealthRule
    {
        public string RuleId => Resources2.Messages.R23;
        public string Name => Resources2.Messages.R24;
        public IssueCategory Category => IssueCategory.Parameters;
        public IssueSeverity DefaultSeverity => IssueSeverity.Warning;
        public string Description => Resources2.Messages.R25;
        public bool IsEnabled { get; set; } = true;

        public bool IsApplicable(FamilyHealthContext ctx) => ctx?.Family != null && ctx?.Standards != null;

        public List<FamilyHealthIssue> Evaluate(FamilyHealthContext ctx)
        {
            var issues = new List<FamilyHealthIssue>();
            // A null category falls back to the D05 message value, so the lookup below still runs
            // with a non-null key.
            string category = ctx.Family.Category ?? Resources2.Messages.D05;

            // Categories without an entry in RequiredParametersByCategory produce no issues at
            // all.
            if (ctx.Standards.RequiredParametersByCategory.TryGetValue(category, out var requiredParams))
            {
                // Existing names are trimmed and matched case-insensitively, so a parameter "width
                // " satisfies a required "Width"; the required names themselves are used as
                // stored, without trimming.
                var existingNames = new HashSet<string>(ctx.Parameters?.Select(p => p.ParameterName?.Trim()) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

                foreach (var reqParam in requiredParams)
                {
                    // With required {"Width","Height"} and parameters {"width "}, only "Height" is
                    // reported.
                    if (!existingNames.Contains(reqParam))
                    {
                        issues.Add(new FamilyHealthIssue
                        {
                            RuleId = RuleId,
                            Category = Category,
                            Severity = IssueSeverity.Warning,
                            Title = Resources2.Messages.R26 + reqParam + Resources2.Messages.R09,
                            Description = Resources2.Messages.R27 + reqParam + Resources2.Messages.R28 + category + Resources2.Messages.R29,
                            Recommendation = Resources2.Messages.R30 + reqParam + Resources2.Messages.R31,
                            AffectedObject = Resources2.Messages.R13,
                            AffectedName = reqParam
                        });
                    }
                }
            }
            return issues;
        }
    }

    /// <summary>
    /// Flags type names that repeat after trimming, case-insensitively, with one Error issue per
    /// repeated name; null and blank type names are ignored the same way as in
    /// DuplicateParameterRule.
    /// </summary>
    public class DuplicateTypeNameRule : HealthRule
    {
        public string RuleId => Resources2.Messages.R32;
        public string Name => Resources2.Messages.R33;
        public IssueCategory Category => IssueCategory.Types;
        public IssueSeverity DefaultSeverity => IssueSeverity.Error;
        public string Description => Resources2.Messages.R34;
        public bool IsEnabled { get; set; } = true;

        public bool IsApplicable(FamilyHealthContext ctx) => ctx?.Types != null && ctx.Types.Count > 0;

        public List<FamilyHealthIssue> Evaluate(FamilyHealthContext ctx)
        {
            var issues = new List<FamilyHealthIssue>();

            var duplicates = ctx.Types
                .GroupBy(t => t.TypeName?.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrEmpty(g.Key) && g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            foreach (var typeName in duplicates)
            {
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = RuleId,
                    Category = Category,
                    Severity = IssueSeverity.Error,
                    Title = Resources2.Messages.R35 + typeName + Resources2.Messages.R09,
                    Description = Resources2.Messages.R36 + typeName + Resources2.Messages.R37,
                    Recommendation = Resources2.Messages.R38,
                    AffectedObject = Resources2.Messages.R39,
                    AffectedName = typeName
                });
            }
            return issues;
        }
    }

    /// <summary>
    /// Warns when a family has no types, but only when both the family's TypeCount and the
    /// collected Types list agree that there are none.
    /// </summary>
    public class MissingTypesRule : HealthRule
    {
        public string RuleId => Resources2.Messages.R40;
        public string Name => Resources2.Messages.R41;
        public IssueCategory Category => IssueCategory.Types;
        public IssueSeverity DefaultSeverity => IssueSeverity.Warning;
        public string Description => Resources2.Messages.R42;
        public bool IsEnabled { get; set; } = true;

        public bool IsApplicable(FamilyHealthContext ctx) => ctx?.Family != null;

        public List<FamilyHealthIssue> Evaluate(FamilyHealthContext ctx)
        {
            var issues = new List<FamilyHealthIssue>();

            // A TypeCount of zero or below starts the check; a family whose TypeCount is 0 but
            // whose Types list has entries raises nothing, and neither does one with a positive
            // TypeCount and an empty list.
            if (ctx.Family.TypeCount <= 0)
            {
                if (ctx.Types == null || ctx.Types.Count == 0)
                {
                    issues.Add(new FamilyHealthIssue
                    {
                        RuleId = RuleId,
                        Category = Category,
                        Severity = IssueSeverity.Warning,
                        Title = Resources2.Messages.R43,
                        Description = Resources2.Messages.R44,
                        Recommendation = Resources2.Messages.R45,
                        AffectedObject = Resources2.Messages.R39,
                        AffectedName = Resources2.Messages.R46
                    });
                }
            }
            return issues;
        }
    }

    /// <summary>
    /// Grades the family file size against two thresholds, producing at most one issue: Critical at
    /// or above the critical limit, otherwise Warning above the normal limit, even though
    /// DefaultSeverity is Warning.
    /// </summary>
    public class FamilyFileSizeRule : HealthRule
    {
        public string RuleId => Resources2.Messages.R47;
        public string Name => Resources2.Messages.R48;
        public IssueCategory Category => IssueCategory.SizeAndPerformance;
        public IssueSeverity DefaultSeverity => IssueSeverity.Warning;
        public string Description => Resources2.Messages.R49;
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// A FileSize of zero or less makes the rule inapplicable, so unknown sizes are never
        /// reported.
        /// </summary>
        public bool IsApplicable(FamilyHealthContext ctx) => ctx?.Family != null && ctx.Family.FileSize > 0;

        public List<FamilyHealthIssue> Evaluate(FamilyHealthContext ctx)
        {
            var issues = new List<FamilyHealthIssue>();
            // FileSize is taken as bytes and divided by 1,048,576; for example 20,971,520 bytes
            // gives 20.0.
            double sizeMb = ctx.Family.FileSize / (1024.0 * 1024.0);
            // When Standards is absent the limits default to 15 and 35; these are in the same
            // units as sizeMb.
            double limitMb = ctx.Standards?.MaxFileSizeMb ?? 15;
            double criticalMb = ctx.Standards?.CriticalFileSizeMb ?? 35;

            // The critical test runs first and uses >=, so exactly 35.0 is Critical, while the
            // warning test uses a strict >, so exactly 15.0 produces nothing and 20.0 produces a
            // Warning.
            if (sizeMb >= criticalMb)
            {
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = RuleId,
                    Category = Category,
                    Severity = IssueSeverity.Critical,
                    Title = Resources2.Messages.R50 + sizeMb.ToString(Resources2.Messages.L46) + Resources2.Messages.R51,
                    Description = Resources2.Messages.R52 + criticalMb + Resources2.Messages.R53,
                    Recommendation = Resources2.Messages.R54,
                    AffectedObject = Resources2.Messages.R55,
                    AffectedName = ctx.Family.FileName,
                    Evidence = Resources2.Messages.R56 + sizeMb.ToString(Resources2.Messages.L46) + Resources2.Messages.R57 + criticalMb + Resources2.Messages.R51
                });
            }
            else if (sizeMb > limitMb)
            {
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = RuleId,
                    Category = Category,
                    Severity = IssueSeverity.Warning,
                    Title = Resources2.Messages.R58 + sizeMb.ToString(Resources2.Messages.L46) + Resources2.Messages.R51,
                    Description = Resources2.Messages.R59 + limitMb + Resources2.Messages.R60,
                    Recommendation = Resources2.Messages.R61,
                    AffectedObject = Resources2.Messages.R55,
                    AffectedName = ctx.Family.FileName,
                    Evidence = Resources2.Messages.R56 + sizeMb.ToString(Resources2.Messages.L46) + Resources2.Messages.R57 + limitMb + Resources2.Messages.R51
                });
            }
            return issues;
        }
    }

    /// <summary>
    /// Warns when the family's TypeCount exceeds the allowed number of types, defaulting to 50 when
    /// Standards is absent.
    /// </summary>
    public class TypeCountRule : HealthRule
    {
        public string RuleId => Resources2.Messages.R62;
        public string Name => Resources2.Messages.R63;
        public IssueCategory Category => IssueCategory.SizeAndPerformance;
        public IssueSeverity DefaultSeverity => IssueSeverity.Warning;
        public string Description => Resources2.Messages.R64;
        public bool IsEnabled { get; set; } = true;

        public bool IsApplicable(FamilyHealthContext ctx) => ctx?.Family != null;

        public List<FamilyHealthIssue> Evaluate(FamilyHealthContext ctx)
        {
            var issues = new List<FamilyHealthIssue>();
            int maxTypes = ctx.Standards?.MaxTypesWithoutCatalog ?? 50;

            // The comparison is strict, so with the default 50 types pass and 51 are flagged; the
            // count comes from Family.TypeCount, not from the Types list.
            if (ctx.Family.TypeCount > maxTypes)
            {
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = RuleId,
                    Category = Category,
                    Severity = IssueSeverity.Warning,
                    Title = Resources2.Messages.R65 + ctx.Family.TypeCount + Resources2.Messages.R66,
                    Description = Resources2.Messages.R67 + ctx.Family.TypeCount + Resources2.Messages.R68,
                    Recommendation = Resources2.Messages.R69,
                    AffectedObject = Resources2.Messages.R39,
                    AffectedName = ctx.Family.TypeCount + Resources2.Messages.R70,
                    Evidence = Resources2.Messages.R04 + ctx.Family.TypeCount
                });
            }
            return issues;
        }
    }

    /// <summary>
    /// Runs two independent naming checks on the family name, so one family can receive both a
    /// Warning and an Info issue.
    /// </summary>
    public class FamilyNamingRule : HealthRule
    {
        public string RuleId => Resources2.Messages.R71;
        public string Name => Resources2.Messages.R72;
        public IssueCategory Category => IssueCategory.Naming;
        public IssueSeverity DefaultSeverity => IssueSeverity.Warning;
        public string Description => Resources2.Messages.R73;
        public bool IsEnabled { get; set; } = true;

        public bool IsApplicable(FamilyHealthContext ctx) => ctx?.Family != null;

        public List<FamilyHealthIssue> Evaluate(FamilyHealthContext ctx)
        {
            var issues = new List<FamilyHealthIssue>();
            // The name checked is FamilyName, not a file name, and a null name falls back to the
            // D05 message value so the regex calls never receive null.
            string fileName = ctx.Family.FamilyName ?? Resources2.Messages.D05;
            
            // A match against the A70 pattern produces a Warning; Regex.IsMatch throws
            // ArgumentException if the stored pattern is not valid regex syntax.
            if (Regex.IsMatch(fileName, Resources2.Messages.A70))
            {
                issues.Add(new FamilyHealthIssue
                {
                    RuleId = RuleId,
                    Category = Category,
                    Severity = IssueSeverity.Warning,
                    Title = Resources2.Messages.R74,
                    Description = Resources2.Messages.R75 + fileName + Resources2.Messages.R76,
                    Recommendation = Resources2.Messages.R77,
                    AffectedObject = Resources2.Messages.R78,
                    AffectedName = fileName
                });
            }

            // The category fallback mirrors MissingRequiredParameterRule, so both rules use the
            // same key for a family with no category.
            string category = ctx.Family.Category ?? Resources2.Messages.D05;
            // The category pattern check is skipped entirely when Standards is null or has no
            // pattern for this category.
            if (ctx.Standards != null && ctx.Standards.NamingPatternsByCategory.TryGetValue(category, out string pattern))
            {
                // IsMatch succeeds on a match anywhere in the name and is case-sensitive unless
                // the pattern itself anchors or sets options, so a pattern like "^[A-Z]" rejects a
                // name starting with a lowercase letter.
                if (!Regex.IsMatch(fileName, pattern))
                {
                    // A mismatch is reported only as Info, below the rule's DefaultSeverity of
                    // Warning, and the description includes the raw pattern text.
                    issues.Add(new FamilyHealthIssue
                    {
                        RuleId = RuleId,
                        Category = Category,
                        Severity = IssueSeverity.Info,
                        Title = Resources2.Messages.R79,
                        Description = Resources2.Messages.R80 + category + Resources2.Messages.R81 + pattern,
                        Recommendation = Resources2.Messages.R82,
                        AffectedObject = Resources2.Messages.R78,
                        AffectedName = fileName
                    });
                }
            }
            return issues;
        }
    }
}
