/*
 * Enumerations of the family compare: the status of a compared item, its priority and its
 * category, and the similarity tier of two families. The compare service, the scorer and the
 * views name one status or tier in different words: each such set of names is one member.
 */
namespace DimensionTools
{
    public enum DiffStatus
    {
        Added, Removed, Changed, Unchanged,
        Same = Unchanged, Identical = Unchanged, Equivalent = Unchanged,
        Modified = Changed,
        OnlyInA = Removed,
        OnlyInB = Added
    }

    public enum DiffPriority { Low, Medium, High, Critical, Major }

    public enum DiffCategory { FamilyHeader, FileMetadata, ConsistencyRisk, TypeCoverage, ParameterStructure, NestedFamilies, MaterialConfiguration }

    /// <summary>The scorer's five tiers; the result's texts name the first four in other words.</summary>
    public enum SimilarityTier
    {
        Identical, VeryHigh, High, Medium, Low,
        IdenticalOrNear = Identical, VerySimilar = VeryHigh, Similar = High, Different = Medium
    }
}
