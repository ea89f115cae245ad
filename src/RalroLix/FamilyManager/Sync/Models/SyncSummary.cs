/*
 * Counters of candidates per outcome for a summary view. All start at zero, and nothing here keeps
 * them in step with any candidate list.
 */
namespace RalroLix.FamilyManager.Sync.Models
{
    public class SyncSummary
    {
        public int TotalAvailable { get; set; }
        public int TotalSafe { get; set; }
        public int TotalNeedsReview { get; set; }
        public int TotalIncompatible { get; set; }
        public int TotalSynced { get; set; }
        public int TotalFailed { get; set; }
        public int TotalIgnored { get; set; }
    }
}
