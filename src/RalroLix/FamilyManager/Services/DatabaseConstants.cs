/*
 * Column names, SQL fragments, sort keys, "all" sentinels, formats and fallbacks of the family
 * catalogue (FamilyRepository). The sort keys and sentinels are the texts the view models show.
 */
namespace RalroLix.FamilyManager.Services
{
    public static class DatabaseConstants
    {
        // Columns of FamilyItems (and of the libraries, types and parameters tables).
        public const string COL_ID = "Id";
        public const string COL_FAMILY_ID = "FamilyId";
        public const string COL_LIBRARY_ID = "LibraryId";
        public const string COL_LIBRARY_NAME = "LibraryName";
        public const string COL_FILE_PATH = "FilePath";
        public const string COL_FILE_NAME = "FileName";
        public const string COL_FAMILY_NAME = "FamilyName";
        /// <summary>Also the browser's "Category" sort key.</summary>
        public const string COL_CATEGORY = "Category";
        public const string COL_REVIT_VERSION = "RevitVersion";
        public const string COL_TYPE_COUNT = "TypeCount";
        public const string COL_PARAMETER_COUNT = "ParameterCount";
        public const string COL_NESTED_FAMILY_COUNT = "NestedFamilyCount";
        public const string COL_FILE_SIZE = "FileSize";
        public const string COL_LAST_MODIFIED = "LastModified";
        public const string COL_FILE_HASH = "FileHash";
        public const string COL_THUMBNAIL_PATH = "ThumbnailPath";
        public const string COL_STATUS = "Status";
        public const string COL_TAGS = "Tags";
        public const string COL_HEALTH_SCORE = "HealthScore";
        public const string COL_IS_FAVORITE = "IsFavorite";
        public const string COL_HOST_TYPE = "HostType";
        public const string COL_USAGE_COUNT = "UsageCount";
        public const string COL_LAST_USED_AT = "LastUsedAt";
        public const string COL_CREATED_AT = "CreatedAt";
        public const string COL_UPDATED_AT = "UpdatedAt";
        public const string COL_TYPE_NAME = "TypeName";
        public const string COL_PARAMETERS_JSON = "ParametersJson";
        public const string COL_NAME = "Name";
        public const string COL_TYPE = "Type";
        public const string COL_IS_INSTANCE = "IsInstance";
        public const string COL_VALUE = "Value";

        /// <summary>Parameters of a type row: its name and its parameter JSON.</summary>
        public const string COL_PARAM_NAME = "@TypeName";
        public const string COL_PARAM_VALUE = "@ParametersJson";

        // SQL fragments appended by SearchFamilies.
        public const string SQL_LIKE_ANY = "%";
        /// <summary>
        /// Families in the folder or below it, whichever separator the stored path uses. GLOB reads
        /// the bracket escapes of @FolderPathLocal ("[_]", "[%]", "[[]") and its trailing "%" is
        /// turned into "*"; @FolderPathNetwork is the folder itself, matched as an exact prefix.
        /// </summary>
        public const string SQL_FILE_PATH_LIKE =
            " AND (replace(f.FilePath, '/', '\\') GLOB (substr(@FolderPathLocal, 1, length(@FolderPathLocal) - 1) || '*')" +
            " OR substr(replace(f.FilePath, '/', '\\'), 1, length(@FolderPathNetwork) + 1) = @FolderPathNetwork || '\\')";
        /// <summary>Families of a collection (@CollectionId).</summary>
        public const string SQL_COLLECTION_FILTER = " AND f.FamilyId IN (SELECT FamilyId FROM CollectionFamilies WHERE CollectionId = @CollectionId)";
        public const string SQL_ORDER_BY_NAME = " ORDER BY f.FamilyName COLLATE NOCASE";
        public const string SQL_ORDER_BY_CATEGORY = " ORDER BY f.Category COLLATE NOCASE, f.FamilyName COLLATE NOCASE";
        public const string SQL_ORDER_BY_TYPE_COUNT = " ORDER BY f.TypeCount DESC, f.FamilyName COLLATE NOCASE";
        public const string SQL_ORDER_BY_PARAM_COUNT = " ORDER BY f.ParameterCount DESC, f.FamilyName COLLATE NOCASE";
        public const string SQL_ORDER_BY_HEALTH_SCORE = " ORDER BY f.HealthScore DESC, f.FamilyName COLLATE NOCASE";
        public const string SQL_ORDER_BY_FILE_SIZE = " ORDER BY f.FileSize DESC, f.FamilyName COLLATE NOCASE";
        public const string SQL_ORDER_BY_CREATED_AT = " ORDER BY f.CreatedAt DESC, f.FamilyName COLLATE NOCASE";
        public const string SQL_ORDER_BY_IS_FAVORITE = " ORDER BY f.IsFavorite DESC, f.FamilyName COLLATE NOCASE";

        // Sort keys (the browser's sort options).
        public const string SORT_BY_TYPE_COUNT = "Type Count";
        public const string SORT_BY_PARAM_COUNT = "Parameter Count";
        public const string SORT_BY_HEALTH_SCORE = "Health Score";
        public const string SORT_BY_FILE_SIZE = "File Size";
        public const string SORT_BY_CREATED_AT = "Date Added";
        public const string SORT_BY_IS_FAVORITE = "Favorites";
        /// <summary>Default folder order, a FolderSortOption name.</summary>
        public const string SORT_BY_NAME_ASC = "NameAsc";

        // "All" sentinels of the filters.
        public const string CATEGORY_ALL = "All Categories";
        public const string STATUS_ALL = "All Statuses";
        public const string VERSION_ALL = "All Versions";
        public const string HOST_ALL = "All Hosts";
        /// <summary>Also the library id meaning all libraries.</summary>
        public const string TAG_ALL = "all";

        /// <summary>Round-trips through DateTime.TryParse.</summary>
        public const string DATETIME_FORMAT_ISO = "yyyy-MM-ddTHH:mm:ss.fff";
        public const string GUID_FORMAT = "N";
        public const string FALLBACK_STAR = "*";
        public const string FALLBACK_UNKNOWN = "Unknown";
        public const string FALLBACK_UNCATEGORIZED = "Uncategorized";
        public const string FALLBACK_DEFAULT = "Default";
        public const string FAMILY_STATUS_ACTIVE = "Ready";
        public const string ICON_FOLDER = "📁";
        public const string UNKNOWN_VERSION = "Unknown";
    }
}
