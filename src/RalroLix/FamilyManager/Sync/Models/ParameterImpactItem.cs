/*
 * Records what happens to one parameter when a family is swapped, with its old and new values and
 * whether it counts as critical.
 */
using App.FamilyAnalysis;

namespace RalroLix.FamilyManager.Sync.Models
{
    public class ParameterImpactItem
    {
        public string ParameterName { get; set; }
        public ParameterImpactType ImpactType { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public string Description { get; set; }
        public bool IsCritical { get; set; }

        /// <summary>
        /// The colour depends only on ImpactType, not on IsCritical, so a critical and a
        /// non-critical Lost parameter look the same; unknown types are grey.
        /// </summary>
        public string ImpactBadgeColor
        {
            get
            {
                switch (ImpactType)
                {
                    case ParameterImpactType.Preserved: return "#A6E3A1"; // Green
                    case ParameterImpactType.Mapped: return "#94E2D5"; // Teal
                    case ParameterImpactType.Changed: return "#FAB387"; // Orange
                    case ParameterImpactType.New: return "#89B4FA"; // Blue
                    case ParameterImpactType.Lost: return "#F38BA8"; // Red
                    default: return "#A6ADC8";
                }
            }
        }
    }
}
