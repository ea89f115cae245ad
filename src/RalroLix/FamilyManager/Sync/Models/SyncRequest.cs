/*
 * Bundles a candidate with the type mappings chosen for it and whether parameter values are
 * overwritten, which is on by default.
 */
using System.Collections.Generic;

namespace RalroLix.FamilyManager.Sync.Models
{
    public class SyncRequest
    {
        public FamilySyncCandidate Candidate { get; set; }
        public List<TypeMappingItem> ResolvedTypeMappings { get; set; } = new List<TypeMappingItem>();
        public bool OverwriteParameterValues { get; set; } = true;
    }
}
