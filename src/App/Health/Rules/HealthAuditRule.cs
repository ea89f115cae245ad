/*
 * Grades a family's health into at most one finding. The critical condition is checked first, so a
 * family that meets both conditions is reported only once, at Critical severity.
 */
using System.Collections.Generic;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.Health.Rules
{
    public class HealthAuditRule : IAuditRule
    {
        public string RuleId => Resources2.Messages.koe();
        public string Category => Resources2.Messages.kdl();
        public string Name => Resources2.Messages.kof();

        public IEnumerable<ProjectAuditFinding> GetAuditFindings(ProjectFamilyAuditResult family)
        {
            // Either condition is enough: a Critical status with any score, or any status with a
            // score below 60. For example, a score of 55 is Critical even when the status is Poor.
            if (family.HealthStatus == HealthStatus.Critical || family.HealthScore < 60)
            {
                yield return new ProjectAuditFinding
                {
                    SessionId = family.SessionId,
                    FamilyName = family.FamilyName,
                    RuleId = RuleId,
                    Category = Category,
                    Severity = AuditSeverity.Critical,
                    Title = Resources2.Messages.kuj(),
                    Description = $"{Resources2.Messages.kuk()}{family.HealthStatus}{Resources2.Messages.gav()}{family.HealthScore}{Resources2.Messages.kul()}",
                    Recommendation = Resources2.Messages.kum()
                };
            }
            else if (family.HealthStatus == HealthStatus.Poor || family.HealthScore < 75)
            {
                // Reached only when the first test failed, so this branch covers Poor status or
                // scores from 60 to 74. A score of exactly 60 lands here as a Warning, while a
                // score of 75 or more with a better status yields nothing.
                yield return new ProjectAuditFinding
                {
                    SessionId = family.SessionId,
                    FamilyName = family.FamilyName,
                    RuleId = RuleId,
                    Category = Category,
                    Severity = AuditSeverity.Warning,
                    Title = Resources2.Messages.kun(),
                    Description = $"{Resources2.Messages.kuk()}{family.HealthStatus}{Resources2.Messages.gav()}{family.HealthScore}{Resources2.Messages.kuo()}",
                    Recommendation = Resources2.Messages.kup()
                };
            }
        }
    }
}
