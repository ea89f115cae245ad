/*
 * Reports a family flagged as a likely duplicate as a Warning finding whose description includes
 * how many duplicate candidates were found; every other duplicate status yields nothing.
 */
using System.Collections.Generic;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.Health.Rules
{
    public class DuplicateAuditRule : IAuditRule
    {
        public string RuleId => Resources2.Messages.kob();
        public string Category => Resources2.Messages.koc();
        public string Name => Resources2.Messages.kod();

        /// <summary>
        /// Produces zero or one finding per family, lazily, since the method is an iterator.
        /// </summary>
        public IEnumerable<ProjectAuditFinding> GetAuditFindings(ProjectFamilyAuditResult family)
        {
            if (family.DuplicateStatus == DuplicateStatus.LikelyDuplicate)
            {
                // The count is read from the family, not computed here; for example, 3 candidates
                // is inserted as 3 between two resource fragments.
                yield return new ProjectAuditFinding
                {
                    SessionId = family.SessionId,
                    FamilyName = family.FamilyName,
                    RuleId = RuleId,
                    Category = Category,
                    Severity = AuditSeverity.Warning,
                    Title = Resources2.Messages.kuf(),
                    Description = $"{Resources2.Messages.kug()}{family.DuplicateCandidatesCount}{Resources2.Messages.kuh()}",
                    Recommendation = Resources2.Messages.kui()
                };
            }
        }
    }
}
