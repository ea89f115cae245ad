/*
 * Records a finding that a user chose to ignore, identified by project path, family name and rule
 * id rather than by audit session.
 */
using System;

namespace RalroLix.FamilyManager.ProjectAudit.Models
{
    public class ProjectAuditIgnoredFinding
    {
        public string IgnoredId { get; set; } = Guid.NewGuid().ToString("N");
        public string ProjectPath { get; set; }
        public string FamilyName { get; set; }
        public string RuleId { get; set; }
        public string Reason { get; set; }
        public DateTime IgnoredAt { get; set; } = DateTime.Now;
    }
}
