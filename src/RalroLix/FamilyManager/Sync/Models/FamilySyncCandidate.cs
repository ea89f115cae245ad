/*
 * Pairs one family placed in the project with the office-library family proposed to replace it,
 * along with match details, selection flags, a sync status and its compatibility result. Target
 * properties are read through TargetLibraryFamily and fall back to fixed text when no target is
 * set, so bindings never receive null. Status and Compatibility are set independently, and CanSync
 * combines the two, so both must be current before it is read.
 */
using System;
using System.Collections.Generic;
using App.FamilyAnalysis;

namespace RalroLix.FamilyManager.Sync.Models
{
    public class FamilySyncCandidate
    {
        /// <summary>
        /// A new id is made for every instance, as 32 hex digits without hyphens ("N" format), so
        /// two candidates for the same family still differ.
        /// </summary>
        public string CandidateId { get; set; } = Guid.NewGuid().ToString("N");

        // Project Source Family Info
        public string ProjectFamilyId { get; set; }
        public string ProjectFamilyName { get; set; }
        public string ProjectCategory { get; set; } = "Generic Models";
        public List<string> ProjectTypeNames { get; set; } = new List<string>();
        public string ProjectVersion { get; set; } = "Current";
        public int PlacedInstances { get; set; } = 0;

        // Office Library Target Family Info
        public FamilyManager.Models.FamilyItem TargetLibraryFamily { get; set; }
        public string TargetFamilyName => TargetLibraryFamily?.FamilyName ?? "(No Target)";
        public string TargetLibraryName => TargetLibraryFamily?.LibraryName ?? "Office Library";
        public string TargetLibraryVersion => TargetLibraryFamily?.RevitVersion ?? "N/A";
        /// <summary>
        /// Unlike the readable fallbacks above, a missing target gives an empty path here.
        /// </summary>
        public string TargetFilePath => TargetLibraryFamily?.FilePath ?? "";

        // Match Details
        public double MatchConfidence { get; set; } = 1.0;
        public string MatchClassification { get; set; } = "Exact";

        // Statuses
        public bool IsSelected { get; set; }
        public bool IsIgnored { get; set; }

        /// <summary>
        /// Starts as UpdateAvailable whatever Compatibility holds; nothing in this class derives
        /// Status from the compatibility grade.
        /// </summary>
        public SyncStatus Status { get; set; } = SyncStatus.UpdateAvailable;

        // Computed Compatibility
        public CompatibilityResult Compatibility { get; set; } = new CompatibilityResult();

        // Display helpers for bindings
        public string StatusBadgeText
        {
            get
            {
                // This text is separate from CompatibilityResult.LevelBadgeText: Synced reads
                // "Already Synced", Applied reads "Synced", and any unlisted status shows "No
                // Match".
                switch (Status)
                {
                    case SyncStatus.Compatible: return "✓ Safe to Sync";
                    case SyncStatus.UpdateAvailable: return "⚡ Update Available";
                    case SyncStatus.NeedsReview: return "⚠ Needs Review";
                    case SyncStatus.Incompatible: return "✕ Incompatible";
                    case SyncStatus.Synced: return "✓ Already Synced";
                    case SyncStatus.Applied: return "✓ Synced";
                    case SyncStatus.Failed: return "✕ Failed";
                    case SyncStatus.Ignored: return "🚫 Ignored";
                    default: return "No Match";
                }
            }
        }

        public string StatusBadgeColor
        {
            get
            {
                // Applied shares green with Compatible, and Failed shares red with Incompatible,
                // so these colours alone do not tell the statuses apart.
                switch (Status)
                {
                    case SyncStatus.Compatible: return "#A6E3A1"; // Green
                    case SyncStatus.Applied: return "#A6E3A1";
                    case SyncStatus.Synced: return "#94E2D5"; // Teal
                    case SyncStatus.UpdateAvailable: return "#89B4FA"; // Blue
                    case SyncStatus.NeedsReview: return "#FAB387"; // Orange
                    case SyncStatus.Incompatible: return "#F38BA8"; // Red
                    case SyncStatus.Failed: return "#F38BA8";
                    case SyncStatus.Ignored: return "#6C7086"; // Grey
                    default: return "#A6ADC8";
                }
            }
        }

        public string CompareSummary { get; set; } = "";
        /// <summary>
        /// Worked cases: grade Warning with status UpdateAvailable gives true; grade Safe with
        /// status Synced gives false; a null Compatibility gives false without reading
        /// IsSafeToApply.
        /// </summary>
        public bool CanSync => Compatibility != null && Compatibility.IsSafeToApply && Status != SyncStatus.Incompatible && Status != SyncStatus.Synced;
    }
}
