/*
 * Holds the outcome of comparing one project family with one library family: a grade, a
 * confidence, message lists and per-type and per-parameter details. The five parameter counts are
 * recomputed from ParameterImpacts on every read, so they always agree with the list.
 * IsSafeToApply and both badge properties depend only on Level, so setting Level updates all
 * three. A fresh result is Unknown with confidence 1.0, empty lists and both match flags true, and
 * it keeps that state until a checker overwrites it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.FamilyAnalysis;

namespace RalroLix.FamilyManager.Sync.Models
{
    /// <summary>
    /// Filled in step by step by CompatibilityChecker.CheckCompatibility and then read by
    /// FamilySyncCandidate.CanSync and by the UI bindings.
    /// </summary>
    public class CompatibilityResult
    {
        /// <summary>
        /// Overall compatibility evaluation level.
        /// Safe = 0 (Ready to apply), Warning = 1 (Safe with caveats), Review = 2 (Mismatch), Incompatible = 3 (Critical block), Unknown = 4.
        /// </summary>
        public CompatibilityLevel Level { get; set; } = CompatibilityLevel.Unknown;
        /// <summary>
        /// Confidence score of compatibility (0.0 - 1.0).
        /// </summary>
        public double Confidence { get; set; } = 1.0;
        /// <summary>
        /// Non-blocking warning notifications.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>
        /// Blocking critical errors (e.g. different Category names).
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
        /// <summary>
        /// Compare checklist details for UI reporting.
        /// </summary>
        public List<string> CheckList { get; set; } = new List<string>();

        /// <summary>
        /// Detailed breakdown of category match.
        /// </summary>
        public bool CategoryMatch { get; set; } = true;
        /// <summary>
        /// Hosting types match status.
        /// </summary>
        public bool HostingMatch { get; set; } = true;
        /// <summary>
        /// Hold the labels returned by CompatibilityChecker.InferHosting. They keep "Standard" when
        /// the check stops early on missing input or a category mismatch, because it returns before
        /// the hosting step.
        /// </summary>
        public string SourceHosting { get; set; } = "Standard";
        public string TargetHosting { get; set; } = "Standard";

        /// <summary>
        /// Resolved/unresolved type mapping metrics.
        /// </summary>
        public List<TypeMappingItem> TypeMappings { get; set; } = new List<TypeMappingItem>();

        /// <summary>
        /// Detected parameter changes, loss, and new additions.
        /// </summary>
        public List<ParameterImpactItem> ParameterImpacts { get; set; } = new List<ParameterImpactItem>();

        /// <summary>
        /// Each count scans ParameterImpacts again and matches one impact type. For example, three
        /// Preserved items and one Lost item give Preserved 3, Lost 1 and the other counts 0.
        /// </summary>
        public int PreservedParametersCount => ParameterImpacts.Count(p => p.ImpactType == ParameterImpactType.Preserved);
        public int ChangedParametersCount => ParameterImpacts.Count(p => p.ImpactType == ParameterImpactType.Changed);
        public int MappedParametersCount => ParameterImpacts.Count(p => p.ImpactType == ParameterImpactType.Mapped);
        public int LostParametersCount => ParameterImpacts.Count(p => p.ImpactType == ParameterImpactType.Lost);
        public int NewParametersCount => ParameterImpacts.Count(p => p.ImpactType == ParameterImpactType.New);

        /// <summary>
        /// Warning counts as applicable, while Review, Incompatible and Unknown block.
        /// FamilySyncCandidate.CanSync builds on this flag.
        /// </summary>
        public bool IsSafeToApply => Level == CompatibilityLevel.Safe || Level == CompatibilityLevel.Warning;

        /// <summary>
        /// Unknown, and any level not listed, falls through to the question-mark text.
        /// </summary>
        public string LevelBadgeText
        {
            get
            {
                switch (Level)
                {
                    case CompatibilityLevel.Safe: return "✓ SAFE TO SYNC";
                    case CompatibilityLevel.Warning: return "⚠ SAFE WITH WARNINGS";
                    case CompatibilityLevel.Review: return "⚡ NEEDS REVIEW";
                    case CompatibilityLevel.Incompatible: return "✕ INCOMPATIBLE";
                    default: return "? UNKNOWN";
                }
            }
        }

        /// <summary>
        /// Uses the same hex palette as the other badge properties, so green and red carry the same
        /// meaning across lists; Warning is teal here, and Unknown gets grey.
        /// </summary>
        public string LevelBadgeColor
        {
            get
            {
                switch (Level)
                {
                    case CompatibilityLevel.Safe: return "#A6E3A1"; // Green
                    case CompatibilityLevel.Warning: return "#94E2D5"; // Teal
                    case CompatibilityLevel.Review: return "#FAB387"; // Orange
                    case CompatibilityLevel.Incompatible: return "#F38BA8"; // Red
                    default: return "#A6ADC8"; // Grey
                }
            }
        }
    }
}
