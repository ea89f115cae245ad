/*
 * Counts and warnings of one split-walls-under-beams run.
 */
using System.Collections.Generic;

namespace RalroLix.Modify.SplitWalls.Models
{
    public class SplitWallsResult
    {
        public int TotalWallsEvaluated { get; set; }
        public int IntersectingBeamsFound { get; set; }
        public int LinkedBeamsFound { get; set; }
        public int WallsSplit { get; set; }
        public int TotalSegmentsCreated { get; set; }
        public bool Success { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
