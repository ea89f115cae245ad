/*
 * Runs a fixed set of six audit rules over one family result and merges their findings into a
 * single list, in the order the rules are registered.
 */
using System.Collections.Generic;
using App.Health.Rules;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Reúne os achados de todas as regras de auditoria para uma família carregada.
    /// </summary>
    public class FindingAggregator
    {
        private readonly List<IAuditRule> _rules = new List<IAuditRule>();

        /// <summary>
        /// The rules are built once here and reused for every family this aggregator checks.
        /// </summary>
        public FindingAggregator()
        {
            _rules.Add(new LibraryMatchAuditRule());
            _rules.Add(new VersionAuditRule());
            _rules.Add(new DuplicateAuditRule());
            _rules.Add(new HealthAuditRule());
            _rules.Add(new UsageAuditRule());
            _rules.Add(new StandardsAuditRule());
        }

        public List<ProjectAuditFinding> CollectFindings(ProjectFamilyAuditResult familyResult)
        {
            var findings = new List<ProjectAuditFinding>();

            // A null result gives an empty list, and a rule that returns null contributes nothing
            // instead of failing.
            if (familyResult == null)
                return findings;

            foreach (var rule in _rules)
            {
                var ruleFindings = rule.GetAuditFindings(familyResult);
                if (ruleFindings != null)
                {
                    findings.AddRange(ruleFindings);
                }
            }

            return findings;
        }
    }
}
