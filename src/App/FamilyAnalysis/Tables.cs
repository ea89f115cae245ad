/*
 * SQL, parameter names and column names of the duplicate groups and fingerprints
 * (DuplicateRepository). Groups live in DuplicateGroups with their members in
 * DuplicateGroupMembers; the review queue and the family-group links in DuplicateReviewQueue and
 * FamilyDuplicateGroups; fingerprints in SchemaInitializer's family_fingerprint table.
 */
namespace App.FamilyAnalysis
{
    public static class Tables
    {
        // Parameters.
        public const string ParamGroupId = "@GroupId";
        /// <summary>Also carries the normalized name of a fingerprint.</summary>
        public const string ParamGroupName = "@GroupName";
        public const string ParamCategory = "@Category";
        public const string ParamAvgSimilarity = "@AvgSimilarity";
        public const string ParamTier = "@Tier";
        public const string ParamSuggestedPrimaryId = "@SuggestedPrimaryId";
        public const string ParamMemberCount = "@MemberCount";
        public const string ParamFactorsJson = "@FactorsJson";
        public const string ParamReasonsJson = "@ReasonsJson";
        public const string ParamDifferencesJson = "@DifferencesJson";
        public const string ParamRationaleJson = "@RationaleJson";
        public const string ParamIgnored = "@Ignored";
        public const string ParamAnalyzedAt = "@AnalyzedAt";
        public const string ParamFamilyId = "@FamilyId";
        public const string ParamIsPrimary = "@IsPrimary";
        public const string ParamScoreWithPrimary = "@ScoreWithPrimary";
        public const string ParamStructuralHash = "@StructuralHash";
        public const string ParamTypeNamesHash = "@TypeNamesHash";
        public const string ParamParamNamesHash = "@ParamNamesHash";
        public const string ParamTypeCount = "@TypeCount";
        public const string ParamParameterCount = "@ParameterCount";
        public const string ParamFileSize = "@FileSize";
        public const string ParamFileHash = "@FileHash";
        public const string ParamLastModified = "@LastModified";
        public const string ParamUpdatedAt = "@UpdatedAt";

        // Columns.
        public const string ColumnGroupId = "GroupId";
        public const string ColumnGroupName = "GroupName";
        public const string ColumnCategory = "Category";
        public const string ColumnAvgSimilarity = "AvgSimilarity";
        public const string ColumnSuggestedPrimaryId = "SuggestedPrimaryId";
        public const string ColumnIsIgnored = "IsIgnored";
        public const string ColumnAnalyzedAt = "AnalyzedAt";
        public const string ColumnTier = "Tier";
        public const string ColumnFactorsJson = "FactorsJson";
        public const string ColumnReasonsJson = "ReasonsJson";
        public const string ColumnDifferencesJson = "DifferencesJson";
        public const string ColumnRationaleJson = "RationaleJson";
        public const string ColumnFamilyId = "FamilyId";
        public const string ColumnLibraryId = "LibraryId";
        public const string ColumnLibraryName = "LibraryName";
        public const string ColumnFilePath = "FilePath";
        public const string ColumnFileName = "FileName";
        public const string ColumnFamilyName = "FamilyName";
        public const string ColumnRevitVersion = "RevitVersion";
        public const string ColumnTypeCount = "TypeCount";
        public const string ColumnParameterCount = "ParameterCount";
        public const string ColumnFileSize = "FileSize";
        public const string ColumnFileHash = "FileHash";
        public const string ColumnThumbnailPath = "ThumbnailPath";
        public const string ColumnStatus = "Status";
        public const string ColumnHealthScore = "HealthScore";
        public const string ColumnIsFavorite = "IsFavorite";
        public const string ColumnUsageCount = "UsageCount";
        public const string ColumnIsPrimary = "IsPrimary";
        public const string ColumnMemberScoreWithPrimary = "MemberScoreWithPrimary";
        public const string ColumnMemberReasonsWithPrimaryJson = "MemberReasonsWithPrimaryJson";
        public const string ColumnNormalizedName = "NormalizedName";
        public const string ColumnStructuralHash = "StructuralHash";
        public const string ColumnTypeNamesHash = "TypeNamesHash";
        public const string ColumnParamNamesHash = "ParamNamesHash";
        public const string ColumnLastModified = "LastModified";
        public const string ColumnUpdatedAt = "UpdatedAt";

        // Groups.
        public const string DeleteNonIgnoredDuplicateGroups =
            "DELETE FROM DuplicateGroupMembers WHERE GroupId IN (SELECT GroupId FROM DuplicateGroups WHERE IsIgnored = 0); " +
            "DELETE FROM DuplicateGroups WHERE IsIgnored = 0";
        public const string SelectDuplicateGroupExists = "SELECT COUNT(*) FROM DuplicateGroups WHERE GroupId = @GroupId";
        public const string InsertDuplicateGroup =
            "INSERT OR REPLACE INTO DuplicateGroups (GroupId, GroupName, Category, AvgSimilarity, Tier, SuggestedPrimaryId, MemberCount, " +
            "FactorsJson, ReasonsJson, DifferencesJson, RationaleJson, IsIgnored, AnalyzedAt) VALUES (@GroupId, @GroupName, @Category, " +
            "@AvgSimilarity, @Tier, @SuggestedPrimaryId, @MemberCount, @FactorsJson, @ReasonsJson, @DifferencesJson, @RationaleJson, @Ignored, @AnalyzedAt)";
        public const string InsertDuplicateGroupMember =
            "INSERT OR REPLACE INTO DuplicateGroupMembers (GroupId, FamilyId, IsPrimary, ScoreWithPrimary, ReasonsJson) " +
            "VALUES (@GroupId, @FamilyId, @IsPrimary, @ScoreWithPrimary, @ReasonsJson)";

        private const string GroupColumns =
            "SELECT GroupId, GroupName, Category, AvgSimilarity, SuggestedPrimaryId, IsIgnored, AnalyzedAt, Tier, FactorsJson, " +
            "ReasonsJson, DifferencesJson, RationaleJson FROM DuplicateGroups";
        public const string SelectDuplicateGroupsIncludingIgnored = GroupColumns + " ORDER BY AvgSimilarity DESC";
        public const string SelectDuplicateGroupsExcludingIgnored = GroupColumns + " WHERE IsIgnored = 0 ORDER BY AvgSimilarity DESC";
        public const string SelectDuplicateGroupMembers =
            "SELECT f.FamilyId, f.LibraryId, lib.Name AS LibraryName, f.FilePath, f.FileName, f.FamilyName, f.Category, f.RevitVersion, " +
            "f.TypeCount, f.ParameterCount, f.FileSize, f.FileHash, f.ThumbnailPath, f.Status, f.HealthScore, f.IsFavorite, f.UsageCount, " +
            "m.IsPrimary, m.ScoreWithPrimary AS MemberScoreWithPrimary, m.ReasonsJson AS MemberReasonsWithPrimaryJson " +
            "FROM DuplicateGroupMembers m INNER JOIN FamilyItems f ON f.FamilyId = m.FamilyId " +
            "LEFT JOIN Libraries lib ON lib.Id = f.LibraryId WHERE m.GroupId = @GroupId ORDER BY m.IsPrimary DESC, f.FamilyName";

        public const string UpdateGroupIgnored = "UPDATE DuplicateGroups SET IsIgnored = @Ignored WHERE GroupId = @GroupId";
        public const string ResolveGroupReviewItems = "UPDATE DuplicateReviewQueue SET Status = 'Resolved' WHERE GroupId = @GroupId";
        public const string UpdateReviewQueueStatus = "UPDATE DuplicateReviewQueue SET Status = 'Closed' WHERE GroupId = @GroupId";
        /// <summary>Bound with a family id under ParamGroupId.</summary>
        public const string UpdateReviewQueueFamilyStatus = "UPDATE DuplicateReviewQueue SET Status = 'Closed' WHERE FamilyId = @GroupId";
        public const string RemoveGroupById =
            "DELETE FROM DuplicateGroupMembers WHERE GroupId = @GroupId; DELETE FROM DuplicateGroups WHERE GroupId = @GroupId";
        public const string UpdateFamilyGroupIgnored = "UPDATE FamilyDuplicateGroups SET IsIgnored = 1 WHERE GroupId = @GroupId";

        // Fingerprints.
        public const string UpsertFamilyFingerprint =
            "INSERT INTO family_fingerprint (familyId, normalizedName, category, structuralHash, typeNamesHash, paramNamesHash, typeCount, " +
            "parameterCount, fileSize, fileHash, lastModified, updatedAt) VALUES (@FamilyId, @GroupName, @Category, @StructuralHash, " +
            "@TypeNamesHash, @ParamNamesHash, @TypeCount, @ParameterCount, @FileSize, @FileHash, @LastModified, @UpdatedAt) " +
            "ON CONFLICT(familyId) DO UPDATE SET normalizedName = excluded.normalizedName, category = excluded.category, " +
            "structuralHash = excluded.structuralHash, typeNamesHash = excluded.typeNamesHash, paramNamesHash = excluded.paramNamesHash, " +
            "typeCount = excluded.typeCount, parameterCount = excluded.parameterCount, fileSize = excluded.fileSize, " +
            "fileHash = excluded.fileHash, lastModified = excluded.lastModified, updatedAt = excluded.updatedAt";
        public const string SelectAllFingerprints =
            "SELECT familyId AS FamilyId, normalizedName AS NormalizedName, category AS Category, structuralHash AS StructuralHash, " +
            "typeNamesHash AS TypeNamesHash, paramNamesHash AS ParamNamesHash, typeCount AS TypeCount, parameterCount AS ParameterCount, " +
            "fileSize AS FileSize, fileHash AS FileHash, lastModified AS LastModified, updatedAt AS UpdatedAt FROM family_fingerprint";
    }
}
