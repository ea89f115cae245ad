/*
 * Turns one family's library match status into at most one finding: a Warning when the family is
 * not in the library, a Review when only possible matches exist, and nothing for any other status.
 */
using System;
using System.Collections.Generic;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.Health.Rules
{
    public class LibraryMatchAuditRule : IAuditRule
    {
        public string RuleId => Resources2.Messages.knw();
        public string Category => Resources2.Messages.knx();
        public string Name => Resources2.Messages.kny();

        /// <summary>
        /// This is an iterator, so the checks run only when the caller enumerates the result.
        /// </summary>
        public IEnumerable<ProjectAuditFinding> GetAuditFindings(ProjectFamilyAuditResult family)
        {
            if (family.LibraryMatchStatus == LibraryMatchKind.NotInLibrary)
            {
                yield return new ProjectAuditFinding
                {
                    SessionId = family.SessionId,
                    FamilyName = family.FamilyName,
                    RuleId = RuleId,
                    Category = Category,
                    Severity = AuditSeverity.Warning,
                    Title = Resources2.Messages.ktt(),
                    Description = string.Concat(Resources2.Messages.ktu(), family.FamilyName, Resources2.Messages.ktv()),
                    Recommendation = Resources2.Messages.ktw()
                };
            }
            else if (family.LibraryMatchStatus == LibraryMatchKind.PossibleMatches)
            {
                // MatchConfidence is scaled to a percent and rounded with Math.Round's default
                // to-even midpoint rule, so 0.873 gives 87 and 0.875 gives 88. A null matched
                // library family leaves its name empty in the text.
                yield return new ProjectAuditFinding
                {
                    SessionId = family.SessionId,
                    FamilyName = family.FamilyName,
                    RuleId = RuleId,
                    Category = Category,
                    Severity = AuditSeverity.Review,
                    Title = Resources2.Messages.ktx(),
                    Description = $"{Resources2.Messages.kty()}{family.MatchedLibraryFamily?.FamilyName}{Resources2.Messages.ktz()}{Math.Round(family.MatchConfidence * 100)}{Resources2.Messages.kua()}",
                    Recommendation = Resources2.Messages.kub()
                };
            }
        }
    }
}
