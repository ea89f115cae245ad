/*
 * SQL of the family catalogue (FamilyRepository) and the tables of the Family Manager's database.
 * Values are always bound as parameters. The catalogue tables are Libraries, FamilyItems,
 * FamilyTypes (one row per family type, with its parameter values as JSON), FamilyParameters,
 * FamilyPreviewLogs, Collections, CollectionFamilies, GlobalConfig and FamilyClassifications.
 */
namespace RalroLix.FamilyManager.Services
{
    /// <summary>
    /// Nearly every member is a const string joined at compile time. The two library-wide deletes
    /// are static readonly instead, because a method call builds them, and the type initializer
    /// sets them before they are first read.
    /// </summary>
    public static class SqlQueries
    {
        // ---- Libraries ----
        public const string SelectAllLibraryItems =
            "SELECT Id, Name, Path, Type, IsEnabled, FamilyCount, LastScanned, CreatedAt FROM Libraries ORDER BY Name COLLATE NOCASE";
        /// <summary>
        /// Libraries.Id is the primary key and this is a plain INSERT, so a second insert with an
        /// Id that already exists fails with a constraint error instead of replacing the row.
        /// Changes to an existing library go through UpdateLibraryItem.
        /// </summary>
        public const string InsertLibraryItem =
            "INSERT INTO Libraries (Id, Name, Path, Type, IsEnabled, FamilyCount, LastScanned, CreatedAt) " +
            "VALUES (@Id, @Name, @Path, @Type, @IsEnabled, @FamilyCount, @LastScanned, @CreatedAt)";
        /// <summary>
        /// CreatedAt is not in the SET list, so it keeps its first value. The match is by Id only,
        /// so an unknown Id changes zero rows and raises no error.
        /// </summary>
        public const string UpdateLibraryItem =
            "UPDATE Libraries SET Name = @Name, Path = @Path, Type = @Type, IsEnabled = @IsEnabled, " +
            "FamilyCount = @FamilyCount, LastScanned = @LastScanned WHERE Id = @Id";
        /// <summary>
        /// Only the Libraries row goes. The library's FamilyItems rows stay unless
        /// DeleteFamiliesByLibraryId also runs. Such rows then drop out of SelectFamiliesBase's
        /// inner join but still come back from the LEFT JOIN queries, with LibraryName null.
        /// </summary>
        public const string DeleteLibraryItem = "DELETE FROM Libraries WHERE Id = @Id";
        public static readonly string DeleteFamiliesByLibraryId = DeleteFamiliesOfLibrary("@Id");
        public static readonly string DeleteFamilyItemsByLibrary = DeleteFamiliesOfLibrary("@LibId");

        /// <summary>Removes a library's families with their type, parameter, collection and preview rows.</summary>
        private static string DeleteFamiliesOfLibrary(string libraryIdParameter)
        {
            // The filter finds family ids through FamilyItems. If FamilyItems were deleted first,
            // this subquery would match nothing and the child rows would be left behind. The
            // parameter name is joined in as text, so the value itself is still bound by the
            // caller.
            string ofLibrary = "FamilyId IN (SELECT FamilyId FROM FamilyItems WHERE LibraryId = " + libraryIdParameter + ")";
            // FamilyItems is deleted last, after the FamilyTypes, FamilyParameters,
            // CollectionFamilies and FamilyPreviewLogs rows that the subquery selects. For
            // example, with "@Id" the text starts "DELETE FROM FamilyTypes WHERE FamilyId IN
            // (SELECT FamilyId FROM FamilyItems WHERE LibraryId = @Id);".
            return "DELETE FROM FamilyTypes WHERE " + ofLibrary + "; DELETE FROM FamilyParameters WHERE " + ofLibrary +
                "; DELETE FROM CollectionFamilies WHERE " + ofLibrary + "; DELETE FROM FamilyPreviewLogs WHERE " + ofLibrary +
                "; DELETE FROM FamilyItems WHERE LibraryId = " + libraryIdParameter;
        }

        // ---- Families ----
        private const string FamilyColumns =
            "f.FamilyId, f.LibraryId, f.FilePath, f.FileName, f.FamilyName, f.Category, f.RevitVersion, f.TypeCount, " +
            "f.ParameterCount, f.NestedFamilyCount, f.FileSize, f.LastModified, f.FileHash, f.ThumbnailPath, f.Status, " +
            "f.Tags, f.HealthScore, f.IsFavorite, f.HostType, f.UsageCount, f.LastUsedAt, f.CreatedAt, f.UpdatedAt, lib.Name AS LibraryName";

        /// <summary>Saves a family row: inserts it, or updates the row of the same FamilyId.</summary>
        public const string InsertFamily =
            "INSERT INTO FamilyItems (FamilyId, LibraryId, FilePath, FileName, FamilyName, Category, RevitVersion, TypeCount, " +
            "ParameterCount, NestedFamilyCount, FileSize, LastModified, FileHash, ThumbnailPath, Status, Tags, HealthScore, " +
            "IsFavorite, HostType, UsageCount, LastUsedAt, CreatedAt, UpdatedAt) VALUES (@FamilyId, @LibraryId, @FilePath, " +
            "@FileName, @FamilyName, @Category, @RevitVersion, @TypeCount, @ParameterCount, @NestedFamilyCount, @FileSize, " +
            "@LastModified, @FileHash, @ThumbnailPath, @Status, @Tags, @HealthScore, @IsFavorite, @HostType, @UsageCount, " +
            "@LastUsedAt, @CreatedAt, @UpdatedAt) ON CONFLICT(FamilyId) DO UPDATE SET LibraryId = excluded.LibraryId, " +
            "FilePath = excluded.FilePath, FileName = excluded.FileName, FamilyName = excluded.FamilyName, " +
            "Category = excluded.Category, RevitVersion = excluded.RevitVersion, TypeCount = excluded.TypeCount, " +
            "ParameterCount = excluded.ParameterCount, NestedFamilyCount = excluded.NestedFamilyCount, " +
            "FileSize = excluded.FileSize, LastModified = excluded.LastModified, FileHash = excluded.FileHash, " +
            "ThumbnailPath = excluded.ThumbnailPath, Status = excluded.Status, Tags = excluded.Tags, " +
            "HealthScore = excluded.HealthScore, IsFavorite = excluded.IsFavorite, HostType = excluded.HostType, " +
            "UsageCount = excluded.UsageCount, LastUsedAt = excluded.LastUsedAt, CreatedAt = excluded.CreatedAt, UpdatedAt = excluded.UpdatedAt";

        /// <summary>One type row (@Id, @FamilyId, @TypeName, @ParametersJson) of a scanned family.</summary>
        public const string InsertFamilyTypeRecord =
            "INSERT OR REPLACE INTO FamilyTypes (Id, FamilyId, TypeName, ParametersJson) VALUES (@Id, @FamilyId, @TypeName, @ParametersJson)";

        /// <summary>
        /// Because of the LEFT JOIN, the family is returned even when its library row is missing,
        /// with LibraryName null. It is also returned when its library is disabled, unlike with
        /// SelectFamiliesBase.
        /// </summary>
        public const string SelectFamilyById =
            "SELECT " + FamilyColumns + " FROM FamilyItems f LEFT JOIN Libraries lib ON lib.Id = f.LibraryId WHERE f.FamilyId = @Id";
        /// <summary>
        /// The = comparison uses the column's default collation, which in SQLite is case-sensitive.
        /// The path must therefore match exactly, and the query returns every row with that path,
        /// which can be more than one. idx_familyitems_path serves this lookup.
        /// </summary>
        public const string SelectFamilyByPath =
            "SELECT " + FamilyColumns + " FROM FamilyItems f LEFT JOIN Libraries lib ON lib.Id = f.LibraryId WHERE f.FilePath = @Path";
        /// <summary>
        /// SQLite's NOCASE folds only ASCII letters. "door" and "Door" sort together, but non-ASCII
        /// letters of different case do not.
        /// </summary>
        public const string SelectAllFamilies =
            "SELECT " + FamilyColumns + " FROM FamilyItems f LEFT JOIN Libraries lib ON lib.Id = f.LibraryId ORDER BY f.FamilyName COLLATE NOCASE";
        /// <summary>
        /// Ends inside the join condition, so that " AND lib.Id = @LibId" can follow before the
        /// WHERE. Families of a disabled library are left out.
        /// </summary>
        public const string SelectFamiliesBase =
            "SELECT " + FamilyColumns + " FROM FamilyItems f INNER JOIN Libraries lib ON lib.Id = f.LibraryId AND lib.IsEnabled = 1";

        public const string DeleteFamilyById = "DELETE FROM FamilyItems WHERE FamilyId = @Id; DELETE FROM CollectionFamilies WHERE FamilyId = @Id";
        /// <summary>
        /// Removes every type row of the family, for example before its types are written again.
        /// </summary>
        public const string DeleteFamilyTypesByFamilyId = "DELETE FROM FamilyTypes WHERE FamilyId = @Id";
        /// <summary>
        /// Removes every parameter row of the family. Because the parameter inserts replace only
        /// rows with the same Id, this statement is what clears rows under older Ids.
        /// </summary>
        public const string DeleteFamilyParamsByFamilyId = "DELETE FROM FamilyParameters WHERE FamilyId = @Id";
        /// <summary>
        /// Removes the family's preview history from FamilyPreviewLogs.
        /// </summary>
        public const string DeletePreviewLogsByFamilyId = "DELETE FROM FamilyPreviewLogs WHERE FamilyId = @Id";

        /// <summary>
        /// Only IsFavorite changes; UpdatedAt and the other columns keep their values.
        /// </summary>
        public const string UpdateFamilyFavorite = "UPDATE FamilyItems SET IsFavorite = @IsFavorite WHERE FamilyId = @Id";
        /// <summary>
        /// FamilyId is the primary key of FamilyClassifications, so this removes at most one row.
        /// </summary>
        public const string ClearFamilyClassification = "DELETE FROM FamilyClassifications WHERE FamilyId = @Id";
        /// <summary>
        /// With FamilyId as the primary key, OR REPLACE keeps one classification per family. A
        /// second call for the same family replaces the first row entirely.
        /// </summary>
        public const string UpdateFamilyClassification =
            "INSERT OR REPLACE INTO FamilyClassifications (FamilyId, Category, Type) VALUES (@Id, @Category, @Type)";

        /// <summary>Followed by the row limit and LimitSuffix.</summary>
        public const string SelectRecentFamilies =
            "SELECT " + FamilyColumns + " FROM FamilyItems f LEFT JOIN Libraries lib ON lib.Id = f.LibraryId " +
            "WHERE f.LastUsedAt IS NOT NULL ORDER BY f.LastUsedAt DESC LIMIT ";
        /// <summary>
        /// Like SelectRecentFamilies, this ends after LIMIT, so the caller appends the row count.
        /// Families with UsageCount 0 are left out. Equal counts are ordered by name, so with a
        /// limit of 2 and counts 5, 3 and 3, the two families with 5 and the alphabetically first 3
        /// come back.
        /// </summary>
        public const string SelectFrequentFamilies =
            "SELECT " + FamilyColumns + " FROM FamilyItems f LEFT JOIN Libraries lib ON lib.Id = f.LibraryId " +
            "WHERE f.UsageCount > 0 ORDER BY f.UsageCount DESC, f.FamilyName COLLATE NOCASE LIMIT ";
        public const string LimitSuffix = "";

        /// <summary>
        /// NULL and empty categories are excluded. DISTINCT uses the default case-sensitive
        /// collation, so "Doors" and "doors" both appear, next to each other because of the NOCASE
        /// ordering.
        /// </summary>
        public const string SelectAllCategories =
            "SELECT DISTINCT Category FROM FamilyItems WHERE Category IS NOT NULL AND Category <> '' ORDER BY Category COLLATE NOCASE";
        /// <summary>
        /// RevitVersion is TEXT, so DESC compares the values as text. Four-digit values such as
        /// "2025" and "2024" therefore come out newest first.
        /// </summary>
        public const string SelectAllRevitVersions =
            "SELECT DISTINCT RevitVersion FROM FamilyItems WHERE RevitVersion IS NOT NULL AND RevitVersion <> '' ORDER BY RevitVersion DESC";

        // ---- Types and parameters ----
        public const string SelectFamilyTypes =
            "SELECT Id, FamilyId, TypeName, ParametersJson FROM FamilyTypes WHERE FamilyId = @Id ORDER BY TypeName COLLATE NOCASE";
        /// <summary>
        /// Rows are ordered by parameter name, ignoring ASCII case. IsInstance is stored as an
        /// integer that defaults to 0.
        /// </summary>
        public const string SelectFamilyParameters =
            "SELECT Id, FamilyId, Name, Type, IsInstance, Value FROM FamilyParameters WHERE FamilyId = @Id ORDER BY Name COLLATE NOCASE";
        /// <summary>
        /// Id is the primary key, so OR REPLACE overwrites only a row with the same Id. Rows saved
        /// earlier under other Ids stay unless DeleteFamilyParamsByFamilyId runs first.
        /// </summary>
        public const string InsertFamilyParameterRecord =
            "INSERT OR REPLACE INTO FamilyParameters (Id, FamilyId, Name, Type, IsInstance, Value) VALUES (@Id, @FamilyId, @Name, @Type, @IsInstance, @Value)";

        // ---- Collections ----
        public const string SelectAllCollections =
            "SELECT c.Id, c.Name, c.Description, c.Icon, c.CreatedAt, " +
            "(SELECT COUNT(*) FROM CollectionFamilies cf WHERE cf.CollectionId = c.Id) AS FamilyCount " +
            "FROM Collections c ORDER BY c.Name COLLATE NOCASE";
        /// <summary>
        /// OR REPLACE deletes the row with the same Id and inserts the new one. CollectionFamilies
        /// declares no foreign key, so the collection's links are kept.
        /// </summary>
        public const string InsertCollection =
            "INSERT OR REPLACE INTO Collections (Id, Name, Description, Icon, CreatedAt) VALUES (@Id, @Name, @Description, @Icon, @CreatedAt)";
        /// <summary>
        /// Only the Collections row is deleted. Its CollectionFamilies links stay until
        /// DeleteCollectionFamilies runs with the same Id.
        /// </summary>
        public const string DeleteCollection = "DELETE FROM Collections WHERE Id = @Id";
        /// <summary>
        /// Removes every link of one collection, which leaves the families themselves untouched.
        /// </summary>
        public const string DeleteCollectionFamilies = "DELETE FROM CollectionFamilies WHERE CollectionId = @Id";
        /// <summary>
        /// The primary key is (CollectionId, FamilyId), so adding a family that is already in the
        /// collection is ignored. There stays one row and no error is raised.
        /// </summary>
        public const string InsertCollectionFamily =
            "INSERT OR IGNORE INTO CollectionFamilies (CollectionId, FamilyId) VALUES (@CollectionId, @FamilyId)";
        /// <summary>
        /// Both keys are given, so exactly the one link row is matched, or none.
        /// </summary>
        public const string DeleteCollectionFamilyById =
            "DELETE FROM CollectionFamilies WHERE CollectionId = @CollectionId AND FamilyId = @FamilyId";
        /// <summary>
        /// No ORDER BY, so the ids come back in whatever order SQLite reads them.
        /// </summary>
        public const string SelectCollectionFamilyIds = "SELECT FamilyId FROM CollectionFamilies WHERE CollectionId = @Id";

        // ---- Folder tree and settings ----
        public const string SelectFilePathsByLibrary =
            "SELECT FilePath FROM FamilyItems WHERE LibraryId = @LibId AND (FilePath LIKE @FilePathLocal OR FilePath LIKE @FilePathNetwork)";
        /// <summary>
        /// Key is the primary key, so this returns at most one row, and none when the setting was
        /// never saved.
        /// </summary>
        public const string SelectGlobalConfig = "SELECT \"Value\" FROM GlobalConfig WHERE \"Key\" = @Key";
        /// <summary>
        /// The upsert keeps the existing row and changes only its Value. Saving the same Key twice
        /// leaves a single row holding the second value.
        /// </summary>
        public const string InsertOrUpdateGlobalConfig =
            "INSERT INTO GlobalConfig (\"Key\", \"Value\") VALUES (@Key, @Value) ON CONFLICT(\"Key\") DO UPDATE SET \"Value\" = excluded.\"Value\"";

        /// <summary>
        /// The tables that the Family Manager's repositories read and write (the catalogue above,
        /// the duplicate groups of Tables, the project audit of AuditRepository and the sync
        /// history of SyncHistoryStore). SchemaInitializer.CreateSchema runs them.
        /// </summary>
        public static readonly string[] CreateTables =
        {
            "CREATE TABLE IF NOT EXISTS Libraries (Id TEXT PRIMARY KEY, Name TEXT, Path TEXT, Type TEXT, " +
                "IsEnabled INTEGER NOT NULL DEFAULT 1, FamilyCount INTEGER NOT NULL DEFAULT 0, LastScanned TEXT, CreatedAt TEXT)",
            "CREATE TABLE IF NOT EXISTS FamilyItems (FamilyId TEXT PRIMARY KEY, LibraryId TEXT, FilePath TEXT, FileName TEXT, " +
                "FamilyName TEXT, Category TEXT, RevitVersion TEXT, TypeCount INTEGER NOT NULL DEFAULT 0, " +
                "ParameterCount INTEGER NOT NULL DEFAULT 0, NestedFamilyCount INTEGER NOT NULL DEFAULT 0, " +
                "FileSize INTEGER NOT NULL DEFAULT 0, LastModified TEXT, FileHash TEXT, ThumbnailPath TEXT, Status TEXT, Tags TEXT, " +
                "HealthScore INTEGER NOT NULL DEFAULT 0, IsFavorite INTEGER NOT NULL DEFAULT 0, HostType TEXT, " +
                "UsageCount INTEGER NOT NULL DEFAULT 0, LastUsedAt TEXT, CreatedAt TEXT, UpdatedAt TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_familyitems_library ON FamilyItems(LibraryId)",
            "CREATE INDEX IF NOT EXISTS idx_familyitems_path ON FamilyItems(FilePath)",
            "CREATE TABLE IF NOT EXISTS FamilyTypes (Id TEXT PRIMARY KEY, FamilyId TEXT, TypeName TEXT, ParametersJson TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_familytypes_family ON FamilyTypes(FamilyId)",
            "CREATE TABLE IF NOT EXISTS FamilyParameters (Id TEXT PRIMARY KEY, FamilyId TEXT, Name TEXT, Type TEXT, " +
                "IsInstance INTEGER NOT NULL DEFAULT 0, Value TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_familyparameters_family ON FamilyParameters(FamilyId)",
            "CREATE TABLE IF NOT EXISTS FamilyPreviewLogs (Id INTEGER PRIMARY KEY AUTOINCREMENT, FamilyId TEXT, PreviewedAt TEXT)",
            "CREATE TABLE IF NOT EXISTS Collections (Id TEXT PRIMARY KEY, Name TEXT, Description TEXT, Icon TEXT, CreatedAt TEXT)",
            "CREATE TABLE IF NOT EXISTS CollectionFamilies (CollectionId TEXT NOT NULL, FamilyId TEXT NOT NULL, PRIMARY KEY (CollectionId, FamilyId))",
            "CREATE TABLE IF NOT EXISTS GlobalConfig (\"Key\" TEXT PRIMARY KEY, \"Value\" TEXT)",
            "CREATE TABLE IF NOT EXISTS FamilyClassifications (FamilyId TEXT PRIMARY KEY, Category TEXT, Type TEXT)",

            "CREATE TABLE IF NOT EXISTS DuplicateGroups (GroupId TEXT PRIMARY KEY, GroupName TEXT, Category TEXT, " +
                "AvgSimilarity REAL NOT NULL DEFAULT 0, Tier TEXT, SuggestedPrimaryId TEXT, MemberCount INTEGER NOT NULL DEFAULT 0, " +
                "FactorsJson TEXT, ReasonsJson TEXT, DifferencesJson TEXT, RationaleJson TEXT, IsIgnored INTEGER NOT NULL DEFAULT 0, AnalyzedAt TEXT)",
            "CREATE TABLE IF NOT EXISTS DuplicateGroupMembers (GroupId TEXT NOT NULL, FamilyId TEXT NOT NULL, " +
                "IsPrimary INTEGER NOT NULL DEFAULT 0, ScoreWithPrimary REAL NOT NULL DEFAULT 0, ReasonsJson TEXT, PRIMARY KEY (GroupId, FamilyId))",
            "CREATE TABLE IF NOT EXISTS DuplicateReviewQueue (Id INTEGER PRIMARY KEY AUTOINCREMENT, GroupId TEXT, FamilyId TEXT, Status TEXT, CreatedAt TEXT)",
            "CREATE TABLE IF NOT EXISTS FamilyDuplicateGroups (FamilyId TEXT NOT NULL, GroupId TEXT NOT NULL, " +
                "IsIgnored INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (FamilyId, GroupId))",

            "CREATE TABLE IF NOT EXISTS ProjectSessions (SessionId TEXT PRIMARY KEY, ProjectTitle TEXT, ProjectPath TEXT, ModelGuid TEXT, " +
                "RevitVersion TEXT, AuditedAt TEXT, TotalLoaded INTEGER, TotalUsed INTEGER, TotalUnused INTEGER, MatchedCount INTEGER, " +
                "NotInLibraryCount INTEGER, OutdatedCount INTEGER, DuplicateCount INTEGER, HealthIssuesCount INTEGER, " +
                "DeprecatedCount INTEGER, LibraryCoveragePct REAL, ProjectScore INTEGER, AuditDuration INTEGER)",
            "CREATE TABLE IF NOT EXISTS ProjectFamilyResults (ResultId TEXT PRIMARY KEY, SessionId TEXT, FamilyId TEXT, FamilyName TEXT, " +
                "Category TEXT, UsageStatus TEXT, PlacedInstances INTEGER, LibraryMatchStatus TEXT, MatchedLibraryFamilyId TEXT, " +
                "MatchConfidence REAL, HealthScore INTEGER, HealthStatus TEXT, VersionStatus TEXT, DuplicateStatus TEXT, " +
                "DuplicateGroupId TEXT, StandardsStatus TEXT, IsIgnored INTEGER)",
            "CREATE TABLE IF NOT EXISTS IgnoredFindings (IgnoredId TEXT PRIMARY KEY, ProjectPath TEXT, FamilyName TEXT, RuleId TEXT, Reason TEXT, IgnoredAt TEXT)",
            "CREATE TABLE IF NOT EXISTS ProjectCompanionAliases (AliasId TEXT PRIMARY KEY, ProjectFamilyName TEXT UNIQUE, LibraryFamilyName TEXT, CreatedAt TEXT)",
            "CREATE TABLE IF NOT EXISTS FamilySyncHistory (HistoryId TEXT PRIMARY KEY, ProjectName TEXT, ProjectPath TEXT, SourceFamilyName TEXT, " +
                "TargetFamilyName TEXT, TargetLibraryPath TEXT, InstancesAffected INTEGER, TypesMappedCount INTEGER, " +
                "ParametersPreservedCount INTEGER, Result TEXT, WarningsCount INTEGER, DetailsJson TEXT, Timestamp TEXT)",
            "CREATE TABLE IF NOT EXISTS FamilySyncMappings (MappingId TEXT PRIMARY KEY, ProjectFamilyName TEXT, OfficeLibraryFamilyName TEXT, Category TEXT, CreatedAt TEXT)",
            "CREATE TABLE IF NOT EXISTS OfficeLibraryFamilies (FamilyName TEXT PRIMARY KEY, Keywords TEXT, IsLegacy INTEGER NOT NULL DEFAULT 0)",
        };
    }
}
