/*
 * One row of the health page's issue list: an issue found by a health rule, with the family it
 * belongs to.
 */
using App.FamilyAnalysis;

namespace RalroLix.FamilyManager.Health.Models
{
    public class HealthIssueItem
    {
        public string FamilyId { get; set; }
        public string FamilyName { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Recommendation { get; set; }
        public IssueSeverity Severity { get; set; }
    }
}
