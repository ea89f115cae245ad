/*
 * One row of sync history as written and read back by SyncHistoryStore; each property maps to the
 * FamilySyncHistory column of the same name.
 */
using System;
using App.FamilyAnalysis;

namespace RalroLix.FamilyManager.Sync.Models
{
    public class SyncHistoryRecord
    {
        /// <summary>
        /// A fresh "N"-format GUID per record, written as the HistoryId column.
        /// </summary>
        public string HistoryId { get; set; } = Guid.NewGuid().ToString("N");
        public string ProjectName { get; set; } = "";
        public string ProjectPath { get; set; } = "";
        public string SourceFamilyName { get; set; } = "";
        public string TargetFamilyName { get; set; } = "";
        public string TargetLibraryPath { get; set; } = "";
        public int InstancesAffected { get; set; }
        public int TypesMappedCount { get; set; }
        public int ParametersPreservedCount { get; set; }
        public SyncResult Result { get; set; } = SyncResult.Success;
        public int WarningsCount { get; set; }
        public string DetailsJson { get; set; } = "";
        /// <summary>
        /// Local time. It is stored as text to the second, so fractions of a second are lost on a
        /// round trip.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>
        /// Only Success is green, PartialSuccess is orange, and every other result is red.
        /// </summary>
        public string ResultBadgeColor
        {
            get
            {
                switch (Result)
                {
                    case SyncResult.Success: return "#A6E3A1"; // Green
                    case SyncResult.PartialSuccess: return "#FAB387"; // Orange
                    default: return "#F38BA8"; // Red
                }
            }
        }
    }
}
