/*
 * Enumerations of the family compare: the status of a compared item, its priority and its
 * category, and the similarity tier of two families.
 */
namespace DimensionTools
{
    public enum DiffStatus { Added, Removed, Changed, Unchanged, Same, Identical, Equivalent, Modified, OnlyInA, OnlyInB }

    public enum DiffPriority { Low, Medium, High, Critical, Major }

    public enum DiffCategory { FamilyHeader, FileMetadata, ConsistencyRisk, TypeCoverage, ParameterStructure, NestedFamilies, MaterialConfiguration }

    public enum SimilarityTier { Identical, VeryHigh, High, Medium, Low, IdenticalOrNear, VerySimilar, Similar, Different }
}
