/*
 * Pairs a project type name with a target type name and a confidence. A mapping counts as resolved
 * as soon as a target name is set.
 */
namespace RalroLix.FamilyManager.Sync.Models
{
    public class TypeMappingItem
    {
        public string ProjectTypeName { get; set; }
        public string TargetTypeName { get; set; }
        public double Confidence { get; set; } = 1.0;
        public bool IsManual { get; set; }

        public bool IsResolved => !string.IsNullOrEmpty(TargetTypeName);
        public string ConfidenceBadgeColor
        {
            get
            {
                // A confidence of 0.95 or more is green, 0.75 up to 0.95 is orange, and anything
                // lower is red. For example, 0.8 gives orange; 0.75 is also the cut-off
                // CompatibilityChecker uses.
                if (Confidence >= 0.95) return "#A6E3A1"; // Green
                if (Confidence >= 0.75) return "#FAB387"; // Orange
                return "#F38BA8"; // Red
            }
        }
    }
}
