/*
 * Holds one whole-project audit run: its identity, timing, summary, per-family results and the
 * flat list of all findings.
 */
using System;
using System.Collections.Generic;

namespace RalroLix.FamilyManager.ProjectAudit.Models
{
    public class ProjectAuditResult
    {
        /// <summary>
        /// Every new result starts with a fresh GUID-based session id.
        /// </summary>
        public string SessionId { get; set; } = Guid.NewGuid().ToString("N");
        public ProjectDocumentIdentity ProjectIdentity { get; set; } = new ProjectDocumentIdentity();
        public DateTime AuditedAt { get; set; } = DateTime.Now;
        public TimeSpan Duration { get; set; }
        public ProjectAuditSummary Summary { get; set; } = new ProjectAuditSummary();
        /// <summary>
        /// All collections and nested objects start non-null and empty, so callers can add to them
        /// without checking for null.
        /// </summary>
        public List<ProjectFamilyAuditResult> FamilyResults { get; set; } = new List<ProjectFamilyAuditResult>();
        public List<ProjectAuditFinding> AllFindings { get; set; } = new List<ProjectAuditFinding>();
    }
}
