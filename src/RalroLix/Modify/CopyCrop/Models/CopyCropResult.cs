/*
 * Totals and messages from one ApplyCropToTargets run; skipped scope-box views add to
 * FailureCount, but their text goes into Warnings.
 */
using System.Collections.Generic;

namespace RalroLix.Modify.CopyCrop.Models
{
    public class CopyCropResult
    {
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public List<string> SuccessMessages { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }
}
