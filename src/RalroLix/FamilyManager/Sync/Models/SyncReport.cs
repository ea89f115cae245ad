/*
 * Describes the outcome of one applied sync: counts, messages, overall result, duration, and a
 * before and after health score.
 */
using System;
using System.Collections.Generic;
using App.FamilyAnalysis;

namespace RalroLix.FamilyManager.Sync.Models
{
    public class SyncReport
    {
        public string SourceFamilyName { get; set; }
        public string TargetFamilyName { get; set; }
        public int InstancesProcessed { get; set; }
        public int InstancesVerified { get; set; }
        public int TypesMappedCount { get; set; }
        public int ParametersPreservedCount { get; set; }

        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();

        public SyncResult Result { get; set; } = SyncResult.Success;
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// With the defaults of 70 and 95 HasHealthImprovement is true; equal or lower after-scores
        /// make it false.
        /// </summary>
        public int BeforeHealthScore { get; set; } = 70;
        public int AfterHealthScore { get; set; } = 95;
        public bool HasHealthImprovement => AfterHealthScore > BeforeHealthScore;
    }
}
