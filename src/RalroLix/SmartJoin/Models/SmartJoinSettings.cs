/*
 * What a Smart Join run works on (scope, categories, types), the cut-order priorities, and the
 * options; and the counts a run reports back.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalroLix.SmartJoin.Models
{
    public enum JoinScope
    {
        CurrentSelection,
        ActiveView,
        EntireProject
    }

    public class SmartJoinSettings
    {
        public JoinScope Scope { get; set; }
        public List<BuiltInCategory> EnabledCategories { get; set; } = new List<BuiltInCategory>();
        /// <summary>Type id values (ElementId.Value) that may take part when FilterByTypes is on.</summary>
        public HashSet<long> EnabledTypeIds { get; set; } = new HashSet<long>();
        public bool FilterByTypes { get; set; }
        /// <summary>Lower number = higher priority (cuts the other element).</summary>
        public Dictionary<BuiltInCategory, int> CategoryPriorities { get; set; } = new Dictionary<BuiltInCategory, int>();
        public Dictionary<long, int> TypePriorities { get; set; } = new Dictionary<long, int>();
        public bool JoinSameCategories { get; set; }
        public bool JoinDifferentCategories { get; set; }
        public bool SkipAlreadyJoined { get; set; }
        public bool IgnoreUnsupportedPairs { get; set; }
        public bool AutoFixJoinOrder { get; set; }
        public bool KeepExistingValidJoins { get; set; }
    }

    public class SmartJoinResult
    {
        public int TotalCandidateElements { get; set; }
        public int TotalCandidatePairs { get; set; }
        public int AlreadyJoinedPairs { get; set; }
        public int UnsupportedPairs { get; set; }
        public int EstimatedJoinOperations { get; set; }
        public int JoinedSuccessfully { get; set; }
        public int UnjoinedSuccessfully { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public List<string> FailedDetails { get; set; } = new List<string>();
        public double ExecutionTimeMs { get; set; }
    }
}
