/*
 * Holds one finding produced by an audit rule, with its own identity, a time stamp and a display
 * color chosen from its severity.
 */
using System;
using App.FamilyAnalysis;

namespace RalroLix.FamilyManager.ProjectAudit.Models
{
    public class ProjectAuditFinding
    {
        /// <summary>
        /// Each new instance gets a fresh 32-hex-digit GUID without hyphens.
        /// </summary>
        public string FindingId { get; set; } = Guid.NewGuid().ToString("N");
        public string SessionId { get; set; }
        public string FamilyName { get; set; }
        public string RuleId { get; set; }
        public string Category { get; set; }
        public AuditSeverity Severity { get; set; } = AuditSeverity.Warning;
        public string Title { get; set; }
        public string Description { get; set; }
        public string Recommendation { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>
        /// Only Critical and Warning have their own colors; Review and any other severity fall to
        /// the default.
        /// </summary>
        public string SeverityBadgeColor => Severity switch
        {
            AuditSeverity.Critical => "#F38BA8",
            AuditSeverity.Warning => "#FAB387",
            _ => "#89B4FA"
        };
    }
}
