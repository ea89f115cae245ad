/*
 * Yields one Warning finding when a family's version status is Outdated, and nothing otherwise;
 * the finding quotes the family's library version in its description.
 */
using System.Collections.Generic;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.Health.Rules
{
    public class VersionAuditRule : IAuditRule
    {
        public string RuleId => Resources2.Messages.knz();
        public string Category => Resources2.Messages.kcp();
        public string Name => Resources2.Messages.koa();

        /// <summary>
        /// Being an iterator, it does no work until enumerated, and each enumeration re-reads the
        /// family's current status.
        /// </summary>
        public IEnumerable<ProjectAuditFinding> GetAuditFindings(ProjectFamilyAuditResult family)
        {
            if (family.VersionStatus == FamilyVersionStatus.Outdated)
            {
                // Title, description and advice come from resource lookups, so the wording follows
                // whatever those return.
                yield return new ProjectAuditFinding
                {
                    SessionId = family.SessionId,
                    FamilyName = family.FamilyName,
                    RuleId = RuleId,
                    Category = Category,
                    Severity = AuditSeverity.Warning,
                    Title = Resources2.Messages.kuc(),
                    Description = string.Concat(Resources2.Messages.kud(), family.LibraryVersion, Resources2.Messages.gmy()),
                    Recommendation = Resources2.Messages.kue()
                };
            }
        }
    }
}
