/*
 * Tier of a duplicate group of the second duplicate detection (stored by name).
 */
namespace RalroLix.FamilyManager.Duplicates.Models
{
    public enum DuplicateClassificationTier { Exact, Strong, Possible }
}
