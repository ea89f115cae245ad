/*
 * Yields a single Review finding for a family whose usage status is Unused; used families produce
 * nothing.
 */
using System.Collections.Generic;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.Health.Rules
{
    public class UsageAuditRule : IAuditRule
    {
        public string RuleId => Resources2.Messages.kog();
        public string Category => Resources2.Messages.koh();
        public string Name => Resources2.Messages.koi();

        /// <summary>
        /// This is an iterator method: the check runs on enumeration and produces one finding at
        /// most.
        /// </summary>
        public IEnumerable<ProjectAuditFinding> GetAuditFindings(ProjectFamilyAuditResult family)
        {
            if (family.UsageStatus == FamilyUsageStatus.Unused)
            {
                // The severity is Review rather than Warning, and the description is a fixed
                // resource string with no family-specific values apart from the FamilyName field.
                yield return new ProjectAuditFinding
                {
                    SessionId = family.SessionId,
                    FamilyName = family.FamilyName,
                    RuleId = RuleId,
                    Category = Category,
                    Severity = AuditSeverity.Review,
                    Title = Resources2.Messages.kuq(),
                    Description = Resources2.Messages.kur(),
                    Recommendation = Resources2.Messages.kus()
                };
            }
        }
    }
}
