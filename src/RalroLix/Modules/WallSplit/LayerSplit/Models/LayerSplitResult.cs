/*
 * Counts and messages of one analyse, split or join run.
 */
using System.Collections.Generic;

namespace RalroLix.Modules.WallSplit.LayerSplit.Models
{
    public class LayerSplitResult
    {
        public int TotalCandidateWalls { get; set; }
        public int TotalProcessedWalls { get; set; }
        public int TotalGeneratedWalls { get; set; }
        public int TotalCreatedTypes { get; set; }
        public int FailedWalls { get; set; }

        public List<string> LogMessages { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();

        public long ExecutionTimeMs { get; set; }
    }
}
