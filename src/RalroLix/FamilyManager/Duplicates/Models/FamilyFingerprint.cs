/*
 * Holds a per-family snapshot of what a duplicate scan compares: normalized name, category, hashes
 * of structure, type names and parameter names, counts, file size and file hash. Both timestamps
 * default to creation time.
 */
using Autodesk.Revit.DB;
using RalroLix.FamilyManager.Models;
using System;

namespace RalroLix.FamilyManager.Duplicates.Models
{
    public class FamilyFingerprint
    {
        public string FamilyId { get; set; }
        public string NormalizedName { get; set; }
        public string Category { get; set; }
        public string StructuralHash { get; set; }
        public string TypeNamesHash { get; set; }
        public string ParamNamesHash { get; set; }
        public int TypeCount { get; set; }
        public int ParameterCount { get; set; }
        public long FileSize { get; set; }
        public string FileHash { get; set; }
        public DateTime LastModified { get; set; } = DateTime.Now;
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }
}
