/*
 * Compares a family's standards status, which is held as text rather than an enum, against a
 * resource string and yields one Critical finding on a match.
 */
using System;
using System.Collections.Generic;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.Health.Rules
{
    public class StandardsAuditRule : IAuditRule
    {
        public string RuleId => Resources2.Messages.koj();
        public string Category => Resources2.Messages.kok();
        public string Name => Resources2.Messages.kol();

        public IEnumerable<ProjectAuditFinding> GetAuditFindings(ProjectFamilyAuditResult family)
        {
            // The comparison ignores letter case, so statuses that differ only in capitalisation
            // still match.
            if (string.Equals(family.StandardsStatus, Resources2.Messages.kts(), StringComparison.OrdinalIgnoreCase))
            {
                // Critical is the strongest severity used here, and the finding's text carries no
                // family-specific values apart from the FamilyName field.
                yield return new ProjectAuditFinding
                {
                    SessionId = family.SessionId,
                    FamilyName = family.FamilyName,
                    RuleId = RuleId,
                    Category = Category,
                    Severity = AuditSeverity.Critical,
                    Title = Resources2.Messages.kut(),
                    Description = Resources2.Messages.kuu(),
                    Recommendation = Resources2.Messages.kuv()
                };
            }
        }
    }
}
