/*
 * Stores and reads a SQLite catalogue of family-file libraries, family records, their per-type
 * parameter JSON and class parameters, collections and key/value settings, all through one shared
 * SqliteDatabase helper. Single-row reads and writes use the helper's query calls, while the batch
 * save and batch delete open their own connection and wrap every row in one transaction. Every
 * family read goes through MapRowToFamilyItem, so search, recent, frequent and lookup results
 * share the same fallbacks. GetFolderTree merges directories found in stored file paths with
 * directories on disk, counts families per folder, sums the counts up the tree and sorts it using
 * the FolderSortOption setting and CompareNatural.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.Services;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// SQLite 数据库服务 - Family Manager 数据存储封装
    /// </summary>
    public class FamilyRepository
    {
        /// <summary>
        /// Shared by every method. Simple calls go through its query helpers, and the transactional
        /// methods call OpenConnection and dispose that connection when they finish.
        /// </summary>
        private readonly SqliteDatabase _sqlite;

        /// <summary>
        /// Chains to the other constructor with null, so a default SqliteDatabase is created.
        /// </summary>
        public FamilyRepository() : this(null)
        {
        }

        /// <summary>
        /// An injected SqliteDatabase is used as given. A null argument falls back to a new default
        /// instance, so _sqlite is never null after construction.
        /// </summary>
        public FamilyRepository(SqliteDatabase sqlite)
        {
            _sqlite = sqlite ?? new SqliteDatabase();
        }

        #region LibraryItem

        /// <summary>
        /// Maps each library row to a LibraryItem. IsEnabled is true only when the stored integer
        /// is exactly 1. IsEnabled and FamilyCount go through Convert.ToInt32, which throws on a DB
        /// null, so those columns must hold numbers.
        /// </summary>
        public List<LibraryItem> GetLibraryItems()
        {
            var items = new List<LibraryItem>();
            var dt = _sqlite.ExecuteQuery(SqlQueries.SelectAllLibraryItems);

            foreach (System.Data.DataRow row in dt.Rows)
            {
                // LastScanned becomes null both when the cell is DB null and when its text does
                // not parse as a date. An unparsable CreatedAt is replaced with the current local
                // time.
                items.Add(new LibraryItem
                {
                    Id = row["Id"].ToString(),
                    Name = row["Name"].ToString(),
                    Path = row["Path"].ToString(),
                    Type = row["Type"].ToString(),
                    IsEnabled = Convert.ToInt32(row["IsEnabled"]) == 1,
                    FamilyCount = Convert.ToInt32(row["FamilyCount"]),
                    LastScanned = row["LastScanned"] != DBNull.Value ? DateTime.TryParse(row["LastScanned"].ToString(), out var d) ? (DateTime?)d : null : null,
                    CreatedAt = DateTime.TryParse(row["CreatedAt"].ToString(), out var cat) ? cat : DateTime.Now
                });
            }

            return items;
        }

        /// <summary>
        /// Booleans are written as 0/1 and dates as text in DATETIME_FORMAT_ISO, which is the text
        /// that GetLibraryItems later parses back. A missing LastScanned is stored as DB null.
        /// </summary>
        public void InsertLibraryItem(LibraryItem item)
        {
            _sqlite.ExecuteNonQuery2(SqlQueries.InsertLibraryItem,
                new SQLiteParameter("@Id", item.Id),
                new SQLiteParameter("@Name", item.Name),
                new SQLiteParameter("@Path", item.Path),
                new SQLiteParameter("@Type", item.Type),
                new SQLiteParameter("@IsEnabled", item.IsEnabled ? 1 : 0),
                new SQLiteParameter("@FamilyCount", item.FamilyCount),
                new SQLiteParameter("@LastScanned", item.LastScanned.HasValue ? (object)item.LastScanned.Value.ToString(DatabaseConstants.DATETIME_FORMAT_ISO) : DBNull.Value),
                new SQLiteParameter("@CreatedAt", item.CreatedAt.ToString(DatabaseConstants.DATETIME_FORMAT_ISO)));
        }

        /// <summary>
        /// Writes the same fields as the insert except CreatedAt, which this call never supplies,
        /// so it can be used for rescans without touching the creation time.
        /// </summary>
        public void UpdateLibraryItem(LibraryItem item)
        {
            _sqlite.ExecuteNonQuery2(SqlQueries.UpdateLibraryItem,
                new SQLiteParameter("@Id", item.Id),
                new SQLiteParameter("@Name", item.Name),
                new SQLiteParameter("@Path", item.Path),
                new SQLiteParameter("@Type", item.Type),
                new SQLiteParameter("@IsEnabled", item.IsEnabled ? 1 : 0),
                new SQLiteParameter("@LastScanned", item.LastScanned.HasValue ? (object)item.LastScanned.Value.ToString(DatabaseConstants.DATETIME_FORMAT_ISO) : DBNull.Value),
                new SQLiteParameter("@FamilyCount", item.FamilyCount));
        }

        /// <summary>
        /// Two separate calls with no shared transaction. The library's family rows are removed
        /// first, so a failure on the second call leaves an empty library row and no families
        /// without a library.
        /// </summary>
        public void DeleteLibraryItemById(string id)
        {
            _sqlite.ExecuteNonQuery2(SqlQueries.DeleteFamiliesByLibraryId, new SQLiteParameter("@Id", id));
            _sqlite.ExecuteNonQuery2(SqlQueries.DeleteLibraryItem, new SQLiteParameter("@Id", id));
        }

        /// <summary>
        /// Removes family records by library id only. The library row itself stays.
        /// </summary>
        public void DeleteFamilyItemsByLibrary(string libraryId)
        {
            var sql = SqlQueries.DeleteFamilyItemsByLibrary;
            _sqlite.ExecuteNonQuery2(sql, new SQLiteParameter("@LibId", libraryId));
        }

        #endregion

        #region FamilyItem

        /// <summary>
        /// Writes one family row and no type or parameter rows. Null hash, thumbnail, tags and
        /// last-used values become DB null, a null Status becomes FAMILY_STATUS_ACTIVE and a null
        /// HostType becomes FALLBACK_UNKNOWN. UpdatedAt is always stamped with the current time.
        /// </summary>
        public void SaveFamilyItem(FamilyItem item)
        {
            var sql = SqlQueries.InsertFamily;
            _sqlite.ExecuteNonQuery2(sql,
                new SQLiteParameter("@FamilyId", item.FamilyId),
                new SQLiteParameter("@LibraryId", item.LibraryId),
                new SQLiteParameter("@FilePath", item.FilePath),
                new SQLiteParameter("@FileName", item.FileName),
                new SQLiteParameter("@FamilyName", item.FamilyName),
                new SQLiteParameter("@Category", item.Category),
                new SQLiteParameter("@RevitVersion", item.RevitVersion),
                new SQLiteParameter("@TypeCount", item.TypeCount),
                new SQLiteParameter("@ParameterCount", item.ParameterCount),
                new SQLiteParameter("@NestedFamilyCount", item.NestedFamilyCount),
                new SQLiteParameter("@FileSize", item.FileSize),
                new SQLiteParameter("@LastModified", item.LastModified.ToString(DatabaseConstants.DATETIME_FORMAT_ISO)),
                new SQLiteParameter("@FileHash", (object)item.FileHash ?? DBNull.Value),
                new SQLiteParameter("@ThumbnailPath", (object)item.ThumbnailPath ?? DBNull.Value),
                new SQLiteParameter("@Status", item.Status ?? DatabaseConstants.FAMILY_STATUS_ACTIVE),
                new SQLiteParameter("@Tags", (object)item.Tags ?? DBNull.Value),
                new SQLiteParameter("@HealthScore", item.HealthScore),
                new SQLiteParameter("@IsFavorite", item.IsFavorite ? 1 : 0),
                new SQLiteParameter("@HostType", item.HostType ?? DatabaseConstants.FALLBACK_UNKNOWN),
                new SQLiteParameter("@UsageCount", item.UsageCount),
                new SQLiteParameter("@LastUsedAt", (object)item.LastUsedAt?.ToString(DatabaseConstants.DATETIME_FORMAT_ISO) ?? DBNull.Value),
                new SQLiteParameter("@CreatedAt", item.CreatedAt.ToString(DatabaseConstants.DATETIME_FORMAT_ISO)),
                new SQLiteParameter("@UpdatedAt", DateTime.Now.ToString(DatabaseConstants.DATETIME_FORMAT_ISO)));
        }

        /// <summary>
        /// 批量插入族文件（用于扫描），性能优化：使用单个连接和参数化预编译语句
        /// </summary>
        public void SaveFamilyItems(List<FamilyItem> items)
        {
            // A null or empty list returns before any connection is opened.
            if (items == null || items.Count == 0) return;

            var sqlFamily = SqlQueries.InsertFamily;
            var sqlType = SqlQueries.DeleteFamilyTypesByFamilyId;
            var sqlParam = SqlQueries.InsertFamilyTypeRecord;

            // All inserts share one connection and one transaction. If any insert throws, Commit
            // is never reached and disposing the uncommitted transaction rolls the whole batch
            // back, so a scan is saved completely or not at all.
            using (var conn = _sqlite.OpenConnection())
            using (var transaction = conn.BeginTransaction())
            using (var cmdFamily = new SQLiteCommand(sqlFamily, conn))
            using (var cmdType = new SQLiteCommand(sqlType, conn))
            using (var cmdParam = new SQLiteCommand(sqlParam, conn))
            {
                // 预编译：族表插入参数
                cmdFamily.Parameters.Add("@FamilyId", System.Data.DbType.String);
                // Each parameter is declared once, and the loop only reassigns values, so the
                // three commands are reused for every family and type.
                cmdFamily.Parameters.Add("@LibraryId", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@FilePath", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@FileName", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@FamilyName", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@Category", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@RevitVersion", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@TypeCount", System.Data.DbType.Int32);
                cmdFamily.Parameters.Add("@ParameterCount", System.Data.DbType.Int32);
                cmdFamily.Parameters.Add("@NestedFamilyCount", System.Data.DbType.Int32);
                cmdFamily.Parameters.Add("@FileSize", System.Data.DbType.Int64);
                cmdFamily.Parameters.Add("@LastModified", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@FileHash", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@ThumbnailPath", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@Status", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@Tags", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@HealthScore", System.Data.DbType.Int32);
                cmdFamily.Parameters.Add("@IsFavorite", System.Data.DbType.Int32);
                cmdFamily.Parameters.Add("@HostType", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@UsageCount", System.Data.DbType.Int32);
                cmdFamily.Parameters.Add("@LastUsedAt", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@CreatedAt", System.Data.DbType.String);
                cmdFamily.Parameters.Add("@UpdatedAt", System.Data.DbType.String);

                // 预编译：族类型子表插入参数
                cmdType.Parameters.Add("@Id", System.Data.DbType.String);

                // 预编译：族参数子表插入参数
                cmdParam.Parameters.Add("@Id", System.Data.DbType.String);
                // The name and value parameters are keyed by DatabaseConstants.COL_PARAM_NAME and
                // COL_PARAM_VALUE, and the loop has to index them with the same constants.
                cmdParam.Parameters.Add("@FamilyId", System.Data.DbType.String);
                cmdParam.Parameters.Add(DatabaseConstants.COL_PARAM_NAME, System.Data.DbType.String);
                cmdParam.Parameters.Add(DatabaseConstants.COL_PARAM_VALUE, System.Data.DbType.String);

                // Taken once before the loop, so every row in one batch gets the same UpdatedAt.
                string now = DateTime.Now.ToString(DatabaseConstants.DATETIME_FORMAT_ISO);

                // Null text fields get defaults: empty strings for path and names,
                // FALLBACK_UNCATEGORIZED for category, "Unknown" for version, FAMILY_STATUS_ACTIVE
                // for status and FALLBACK_UNKNOWN for host type. LibraryId, hash, thumbnail, tags
                // and LastUsedAt become DB null.
                foreach (var item in items)
                {
                    // 填充族参数
                    cmdFamily.Parameters["@FamilyId"].Value = item.FamilyId;
                    cmdFamily.Parameters["@LibraryId"].Value = item.LibraryId ?? (object)DBNull.Value;
                    cmdFamily.Parameters["@FilePath"].Value = item.FilePath ?? "";
                    cmdFamily.Parameters["@FileName"].Value = item.FileName ?? "";
                    cmdFamily.Parameters["@FamilyName"].Value = item.FamilyName ?? "";
                    cmdFamily.Parameters["@Category"].Value = item.Category ?? DatabaseConstants.FALLBACK_UNCATEGORIZED;
                    cmdFamily.Parameters["@RevitVersion"].Value = item.RevitVersion ?? "Unknown";
                    cmdFamily.Parameters["@TypeCount"].Value = item.TypeCount;
                    cmdFamily.Parameters["@ParameterCount"].Value = item.ParameterCount;
                    cmdFamily.Parameters["@NestedFamilyCount"].Value = item.NestedFamilyCount;
                    cmdFamily.Parameters["@FileSize"].Value = item.FileSize;
                    cmdFamily.Parameters["@LastModified"].Value = item.LastModified.ToString(DatabaseConstants.DATETIME_FORMAT_ISO);
                    cmdFamily.Parameters["@FileHash"].Value = item.FileHash ?? (object)DBNull.Value;
                    cmdFamily.Parameters["@ThumbnailPath"].Value = item.ThumbnailPath ?? (object)DBNull.Value;
                    cmdFamily.Parameters["@Status"].Value = item.Status ?? DatabaseConstants.FAMILY_STATUS_ACTIVE;
                    cmdFamily.Parameters["@Tags"].Value = item.Tags ?? (object)DBNull.Value;
                    cmdFamily.Parameters["@HealthScore"].Value = item.HealthScore;
                    cmdFamily.Parameters["@IsFavorite"].Value = item.IsFavorite ? 1 : 0;
                    cmdFamily.Parameters["@HostType"].Value = item.HostType ?? DatabaseConstants.FALLBACK_UNKNOWN;
                    cmdFamily.Parameters["@UsageCount"].Value = item.UsageCount;
                    cmdFamily.Parameters["@LastUsedAt"].Value = item.LastUsedAt?.ToString(DatabaseConstants.DATETIME_FORMAT_ISO) ?? (object)DBNull.Value;
                    cmdFamily.Parameters["@CreatedAt"].Value = item.CreatedAt.ToString(DatabaseConstants.DATETIME_FORMAT_ISO);
                    cmdFamily.Parameters["@UpdatedAt"].Value = now;

                    // The family row is written before its type rows, so the child inserts always
                    // follow their parent within the same transaction.
                    cmdFamily.ExecuteNonQuery();

                    // 类型与参数处理
                    if (item.Types != null && item.Types.Count > 0)
                    {
                        // 确保先删后增
                        cmdType.Parameters["@Id"].Value = item.FamilyId;
                        // Runs once per family, keyed only by FamilyId, before that family's type
                        // rows are inserted. A family whose Types is null or empty skips this
                        // whole block, so its existing child rows are left untouched.
                        cmdType.ExecuteNonQuery();

                        foreach (var type in item.Types)
                        {
                            // A type with no parameters stores DB null rather than an empty JSON
                            // object. Otherwise the dictionary is serialized by Newtonsoft.Json
                            // and read back by GetFamilyTypes.
                            string paramJson = type.Parameters != null && type.Parameters.Count > 0
                                ? JsonConvert.SerializeObject(type.Parameters)
                                : null;
                            
                            // A type without an Id gets a fresh Guid formatted with GUID_FORMAT,
                            // so repeated saves of id-less types produce new keys each time. A
                            // null TypeName is stored as FALLBACK_DEFAULT.
                            cmdParam.Parameters["@Id"].Value = string.IsNullOrEmpty(type.Id) ? Guid.NewGuid().ToString(DatabaseConstants.GUID_FORMAT) : type.Id;
                            cmdParam.Parameters["@FamilyId"].Value = item.FamilyId;
                            cmdParam.Parameters[DatabaseConstants.COL_PARAM_NAME].Value = type.TypeName ?? DatabaseConstants.FALLBACK_DEFAULT;
                            cmdParam.Parameters[DatabaseConstants.COL_PARAM_VALUE].Value = paramJson ?? (object)DBNull.Value;
                            
                            cmdParam.ExecuteNonQuery();
                        }
                    }
                }

                // Reached only when every insert in the batch has succeeded.
                transaction.Commit();
            }
        }

        /// <summary>
        /// 根据 FamilyId 精确查询族文件
        /// </summary>
        public FamilyItem GetFamilyById(string familyId)
        {
            // Returns null when no row matches. Otherwise it maps only the first row.
            var sql = SqlQueries.SelectFamilyById;
            var dt = _sqlite.ExecuteQuery(sql, new SQLiteParameter("@Id", familyId));
            if (dt.Rows.Count == 0) return null;
            return MapRowToFamilyItem(dt.Rows[0]);
        }

        /// <summary>
        /// 根据 FilePath 精确查询族文件（用于重复检测）
        /// </summary>
        public FamilyItem GetFamilyByPath(string filePath)
        {
            // The path is passed as the parameter value with no normalisation here, so a match
            // depends on the exact text that was stored at scan time.
            var sql = SqlQueries.SelectFamilyByPath;
            var dt = _sqlite.ExecuteQuery(sql, new SQLiteParameter("@Path", filePath));
            if (dt.Rows.Count == 0) return null;
            return MapRowToFamilyItem(dt.Rows[0]);
        }

        /// <summary>
        /// 查询所有族文件（含库名）
        /// </summary>
        public List<FamilyItem> GetAllFamilies()
        {
            // Every row goes through MapRowToFamilyItem, so the library name falls back to
            // FALLBACK_DEFAULT when the query does not return that column.
            var families = new List<FamilyItem>();
            var dtFamilies = _sqlite.ExecuteQuery(SqlQueries.SelectAllFamilies);
            foreach (System.Data.DataRow row in dtFamilies.Rows)
            {
                families.Add(MapRowToFamilyItem(row));
            }
            return families;
        }

        /// <summary>
        /// 按多条件搜索族文件
        /// </summary>
        public List<FamilyItem> SearchFamilies(
            string? keyword = null, 
            string? category = null, 
            string? status = null, 
            string? tags = null, 
            string? hostType = null, 
            bool? favoritesOnly = null,
            string? libraryId = null,
            string? folderPath = null,
            string sortBy = "Name",
            string? revitVersion = null,
            string? collectionId = null)
        {
            // Builds the SQL by appending text in a fixed order: the optional library clause comes
            // before WHERE, the filters follow "WHERE 1=1" so each one can start with AND, and
            // ORDER BY comes last. All user values are bound as parameters.
            var families = new List<FamilyItem>();
            var ps = new List<SQLiteParameter>();

            string sql = SqlQueries.SelectFamiliesBase;

            if (!string.IsNullOrEmpty(libraryId) && libraryId != DatabaseConstants.TAG_ALL) {
                // Appended before the WHERE keyword, so it extends whatever clause
                // SelectFamiliesBase ends with.
                sql += " AND lib.Id = @LibId";
                ps.Add(new SQLiteParameter("@LibId", libraryId));
            }

            sql += " WHERE 1=1";
            if (!string.IsNullOrEmpty(keyword)) {
                sql += " AND (f.FamilyName LIKE @Keyword OR f.FileName LIKE @Keyword OR f.Tags LIKE @Keyword)";
                // The same @Keyword value is matched against family name, file name and tags,
                // wrapped on both sides with SQL_LIKE_ANY.
                ps.Add(new SQLiteParameter("@Keyword", DatabaseConstants.SQL_LIKE_ANY + keyword + DatabaseConstants.SQL_LIKE_ANY));
            }
            // Category, status, tags and host type are each skipped when null, empty or equal to
            // their "all" sentinel. Unlike the keyword, the tags value is bound exactly as given.
            if (!string.IsNullOrEmpty(category) && category != DatabaseConstants.CATEGORY_ALL) {
                sql += " AND f.Category = @Category";
                ps.Add(new SQLiteParameter("@Category", category));
            }
            if (!string.IsNullOrEmpty(status) && status != DatabaseConstants.STATUS_ALL) {
                sql += " AND f.Status = @Status";
                ps.Add(new SQLiteParameter("@Status", status));
            }
            if (!string.IsNullOrEmpty(tags) && tags != DatabaseConstants.TAG_ALL) {
                sql += " AND f.Tags LIKE @Tags";
                ps.Add(new SQLiteParameter("@Tags", tags));
            }
            if (!string.IsNullOrEmpty(hostType) && hostType != DatabaseConstants.HOST_ALL) {
                sql += " AND f.HostType = @HostType";
                ps.Add(new SQLiteParameter("@HostType", hostType));
            }
            if (!string.IsNullOrEmpty(revitVersion) && revitVersion != DatabaseConstants.VERSION_ALL) {
                sql += " AND f.RevitVersion = @RevitVersion";
                ps.Add(new SQLiteParameter("@RevitVersion", revitVersion));
            }
            if (!string.IsNullOrEmpty(collectionId)) {
                sql += DatabaseConstants.SQL_COLLECTION_FILTER;
                ps.Add(new SQLiteParameter("@CollectionId", collectionId));
            }
            // Both null and false mean no favourite filter. Only true restricts the results.
            if (favoritesOnly == true) {
                sql += " AND f.IsFavorite = 1";
            }

            if (!string.IsNullOrEmpty(folderPath)) {
                // Trailing separators are trimmed and forward slashes become backslashes. For
                // example, "C:/Lib/Doors/" becomes "C:\Lib\Doors".
                string normalizedPath = folderPath.TrimEnd('\\', '/').Replace('/', '\\');
                // Wraps '[', '%' and '_' in brackets, then appends "\%". For example,
                // "C:\Lib\Door_A" becomes "C:\Lib\Door[_]A\%". The bracket escaping of '[' runs
                // first, so the brackets added for '%' and '_' are not escaped again.
                string escapedPathLocal = normalizedPath.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "\\%";
                sql += DatabaseConstants.SQL_FILE_PATH_LIKE;
                ps.Add(new SQLiteParameter("@FolderPathLocal", escapedPathLocal));
                // Two values are bound for SQL_FILE_PATH_LIKE: the bracketed pattern with its
                // trailing "\%", and the bare normalized path.
                ps.Add(new SQLiteParameter("@FolderPathNetwork", normalizedPath));
            }

            // 排序
            if (sortBy == DatabaseConstants.COL_CATEGORY) sql += DatabaseConstants.SQL_ORDER_BY_CATEGORY;
            else if (sortBy == DatabaseConstants.SORT_BY_TYPE_COUNT) sql += DatabaseConstants.SQL_ORDER_BY_TYPE_COUNT;
            else if (sortBy == DatabaseConstants.SORT_BY_PARAM_COUNT) sql += DatabaseConstants.SQL_ORDER_BY_PARAM_COUNT;
            else if (sortBy == DatabaseConstants.SORT_BY_HEALTH_SCORE) sql += DatabaseConstants.SQL_ORDER_BY_HEALTH_SCORE;
            else if (sortBy == DatabaseConstants.SORT_BY_FILE_SIZE) sql += DatabaseConstants.SQL_ORDER_BY_FILE_SIZE;
            else if (sortBy == DatabaseConstants.SORT_BY_CREATED_AT) sql += DatabaseConstants.SQL_ORDER_BY_CREATED_AT;
            else if (sortBy == DatabaseConstants.SORT_BY_IS_FAVORITE) sql += DatabaseConstants.SQL_ORDER_BY_IS_FAVORITE;
            else sql += DatabaseConstants.SQL_ORDER_BY_NAME;

            // Any sortBy value that is not recognised falls through to SQL_ORDER_BY_NAME.
            var dt = _sqlite.ExecuteQuery(sql, ps.ToArray());
            foreach (System.Data.DataRow row in dt.Rows) families.Add(MapRowToFamilyItem(row));
            return families;
        }

        /// <summary>
        /// 删除族文件（级联删除类型）
        /// </summary>
        public void DeleteFamilies(IEnumerable<string> ids)
        {
            // Null input or an empty sequence returns before a connection is opened. Copying into
            // a list means the sequence is enumerated only once.
            if (ids == null) return;
            var list = new List<string>(ids);
            if (list.Count == 0) return;

            using (var conn = _sqlite.OpenConnection())
            using (var transaction = conn.BeginTransaction())
            using (var cmdFamily = new SQLiteCommand(SqlQueries.DeleteFamilyById, conn))
            using (var cmdTypes = new SQLiteCommand(SqlQueries.DeleteFamilyTypesByFamilyId, conn))
            using (var cmdParams = new SQLiteCommand(SqlQueries.DeleteFamilyParamsByFamilyId, conn))
            using (var cmdPreviewLogs = new SQLiteCommand(SqlQueries.DeletePreviewLogsByFamilyId, conn))
            {
                // One "@Id" parameter per command, reassigned for each id.
                cmdFamily.Parameters.Add("@Id", System.Data.DbType.String);
                cmdTypes.Parameters.Add("@Id", System.Data.DbType.String);
                cmdParams.Parameters.Add("@Id", System.Data.DbType.String);
                cmdPreviewLogs.Parameters.Add("@Id", System.Data.DbType.String);

                foreach (string familyId in list)
                {
                    // Null or empty ids are skipped rather than sent to the delete statements.
                    if (string.IsNullOrEmpty(familyId)) continue;
                    cmdFamily.Parameters["@Id"].Value = familyId;
                    // For each id, the family row, its type rows, its parameter rows and its
                    // preview-log rows are deleted in that order. All ids share one transaction,
                    // so a failure rolls back every delete in the batch.
                    cmdFamily.ExecuteNonQuery();

                    cmdTypes.Parameters["@Id"].Value = familyId;
                    cmdTypes.ExecuteNonQuery();

                    cmdParams.Parameters["@Id"].Value = familyId;
                    cmdParams.ExecuteNonQuery();

                    cmdPreviewLogs.Parameters["@Id"].Value = familyId;
                    cmdPreviewLogs.ExecuteNonQuery();
                }

                // Nothing is removed unless every statement for every id has succeeded.
                transaction.Commit();
            }
        }

        /// <summary>
        /// 级联删除族文件
        /// </summary>
        public void DeleteFamily(string id)
        {
            // Wraps the single id so it gets the same null/empty handling and the same
            // transactional delete as the batch method.
            DeleteFamilies(new[] { id });
        }

        /// <summary>
        /// 设置族文件收藏状态
        /// </summary>
        public void SetFavorite(string id, bool isFavorite)
        {
            // Stores the flag as 1 or 0, which MapRowToFamilyItem reads back as true only for 1.
            _sqlite.ExecuteNonQuery2(SqlQueries.UpdateFamilyFavorite,
                new SQLiteParameter("@IsFavorite", isFavorite ? 1 : 0),
                new SQLiteParameter("@Id", id));
        }

        /// <summary>
        /// 更新族文件分类
        /// </summary>
        public void UpdateFamilyClassification(string familyId, string category = null, string type = null)
        {
            // Clears the existing classification, then writes the new one, as two separate calls
            // with no shared transaction. A null category or type is stored as DB null.
            _sqlite.ExecuteNonQuery2(SqlQueries.ClearFamilyClassification, new SQLiteParameter("@Id", familyId));
            var sql = SqlQueries.UpdateFamilyClassification;
            _sqlite.ExecuteNonQuery2(sql,
                new SQLiteParameter("@Id", familyId),
                new SQLiteParameter("@Category", (object)category ?? DBNull.Value),
                new SQLiteParameter("@Type", (object)type ?? DBNull.Value));
        }

        /// <summary>
        /// 获取最近使用的族文件
        /// </summary>
        public List<FamilyItem> GetRecentFamilies(int limit = 10)
        {
            var families = new List<FamilyItem>();
            // limit is an int, placed as text between the query prefix and LimitSuffix. For
            // example, 10 gives SelectRecentFamilies + "10" + LimitSuffix. Zero or negative values
            // are passed through unchanged.
            var sql = $"{SqlQueries.SelectRecentFamilies}{limit}{SqlQueries.LimitSuffix}";
            
            var dt = _sqlite.ExecuteQuery(sql);
            foreach (System.Data.DataRow row in dt.Rows) families.Add(MapRowToFamilyItem(row));
            return families;
        }

        /// <summary>
        /// 获取使用最频繁的族文件
        /// </summary>
        public List<FamilyItem> GetFrequentFamilies(int limit = 10)
        {
            var families = new List<FamilyItem>();
            // Built the same way as the recent list, with the limit text between
            // SelectFrequentFamilies and LimitSuffix.
            var sql = $"{SqlQueries.SelectFrequentFamilies}{limit}{SqlQueries.LimitSuffix}";
            
            var dt = _sqlite.ExecuteQuery(sql);
            foreach (System.Data.DataRow row in dt.Rows) families.Add(MapRowToFamilyItem(row));
            return families;
        }

        /// <summary>
        /// 获取所有分类
        /// </summary>
        public List<string> GetCategories()
        {
            // Returns the category column of each row in query order, without dedupe or sorting
            // here.
            var categories = new List<string>();
            var dt = _sqlite.ExecuteQuery(SqlQueries.SelectAllCategories);
            foreach (System.Data.DataRow row in dt.Rows)
            {
                categories.Add(row[DatabaseConstants.COL_CATEGORY].ToString());
            }
            return categories;
        }

        /// <summary>
        /// 获取所有 Revit 版本
        /// </summary>
        public List<string> GetRevitVersions()
        {
            // Returns one string per row from SelectAllRevitVersions, in the order the query
            // gives.
            var versions = new List<string>();
            var dt = _sqlite.ExecuteQuery(SqlQueries.SelectAllRevitVersions);
            foreach (System.Data.DataRow row in dt.Rows)
            {
                versions.Add(row[DatabaseConstants.COL_REVIT_VERSION].ToString());
            }
            return versions;
        }

        /// <summary>
        /// 获取族文件的类型列表
        /// </summary>
        public List<FamilyTypeItem> GetFamilyTypes(string familyId)
        {
            var types = new List<FamilyTypeItem>();
            // A DB null ParametersJson reads as an empty string, because DBNull.ToString returns
            // "", so the check below skips deserialisation for DB nulls too.
            var dt = _sqlite.ExecuteQuery(SqlQueries.SelectFamilyTypes, new SQLiteParameter("@Id", familyId));
            foreach (System.Data.DataRow row in dt.Rows)
            {
                var type = new FamilyTypeItem
                {
                    Id = row[DatabaseConstants.COL_ID].ToString(),
                    FamilyId = row[DatabaseConstants.COL_FAMILY_ID].ToString(),
                    TypeName = row[DatabaseConstants.COL_TYPE_NAME].ToString(),
                    ParametersJson = row[DatabaseConstants.COL_PARAMETERS_JSON]?.ToString()
                };
                // Malformed JSON is swallowed, leaving Parameters at whatever FamilyTypeItem
                // starts with. A JSON "null" document becomes an empty dictionary.
                if (!string.IsNullOrEmpty(type.ParametersJson))
                {
                    try { type.Parameters = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(type.ParametersJson) ?? new Dictionary<string, string>(); } 
                    catch { }
                }
                types.Add(type);
            }
            return types;
        }

        /// <summary>
        /// 保存族文件的类型列表
        /// </summary>
        public void SaveFamilyParameters(string familyId, List<FamilyTypeItem> types)
        {
            // The delete runs as its own call before the transaction opens. Passing an empty list
            // therefore clears the family's types and stores nothing. Call with a typed list: a
            // bare null literal matches both SaveFamilyParameters overloads and does not compile.
            _sqlite.ExecuteNonQuery2(SqlQueries.DeleteFamilyTypesByFamilyId, new SQLiteParameter("@Id", familyId));
            if (types == null || types.Count == 0) return;

            using (var conn = _sqlite.OpenConnection())
            using (var transaction = conn.BeginTransaction())
            {
                foreach (var type in types)
                {
                    string? paramJson = type.Parameters != null && type.Parameters.Count > 0
                        ? Newtonsoft.Json.JsonConvert.SerializeObject(type.Parameters)
                        : null;
                    // A new command is built for each type inside the shared transaction. A
                    // missing Id gets a fresh Guid, and an empty parameter dictionary is stored as
                    // DB null.
                    using (var cmd = new SQLiteCommand(SqlQueries.InsertFamilyTypeRecord, conn))
                    {
                        cmd.Parameters.AddWithValue("@Id", string.IsNullOrEmpty(type.Id) ? Guid.NewGuid().ToString(DatabaseConstants.GUID_FORMAT) : type.Id);
                        cmd.Parameters.AddWithValue("@FamilyId", familyId);
                        cmd.Parameters.AddWithValue(DatabaseConstants.COL_PARAM_NAME, type.TypeName);
                        cmd.Parameters.AddWithValue(DatabaseConstants.COL_PARAM_VALUE, (object)paramJson ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// 获取族文件的类参数列表
        /// </summary>
        public List<FamilyParameterItem> GetFamilyParameters(string familyId)
        {
            var parameters = new List<FamilyParameterItem>();
            // IsInstance is true only for a stored 1. A DB null Value reads as an empty string.
            var dt = _sqlite.ExecuteQuery(SqlQueries.SelectFamilyParameters, new SQLiteParameter("@Id", familyId));
            foreach (System.Data.DataRow row in dt.Rows)
            {
                parameters.Add(new FamilyParameterItem
                {
                    Id = row[DatabaseConstants.COL_ID].ToString(),
                    FamilyId = row[DatabaseConstants.COL_FAMILY_ID].ToString(),
                    ParameterName = row[DatabaseConstants.COL_NAME].ToString(),
                    ParameterType = row[DatabaseConstants.COL_TYPE].ToString(),
                    IsInstance = Convert.ToInt32(row[DatabaseConstants.COL_IS_INSTANCE]) == 1,
                    Value = row[DatabaseConstants.COL_VALUE]?.ToString()
                });
            }
            return parameters;
        }

        /// <summary>
        /// 保存族文件的类参数列表
        /// </summary>
        public void SaveFamilyParameters(string familyId, List<FamilyParameterItem> parameters)
        {
            // Same delete-then-insert pattern as the type overload: the old parameter rows go
            // first in a separate call, so an empty list leaves the family with no class
            // parameters.
            _sqlite.ExecuteNonQuery2(SqlQueries.DeleteFamilyParamsByFamilyId, new SQLiteParameter("@Id", familyId));
            if (parameters == null || parameters.Count == 0) return;

            using (var conn = _sqlite.OpenConnection())
            using (var transaction = conn.BeginTransaction())
            {
                foreach (var p in parameters)
                {
                    using (var cmd = new SQLiteCommand(SqlQueries.InsertFamilyParameterRecord, conn))
                    {
                        // A missing Id gets a new Guid, a null ParameterType is stored as
                        // FALLBACK_UNKNOWN, and a null Value is stored as DB null.
                        cmd.Parameters.AddWithValue("@Id", string.IsNullOrEmpty(p.Id) ? Guid.NewGuid().ToString(DatabaseConstants.GUID_FORMAT) : p.Id);
                        cmd.Parameters.AddWithValue("@FamilyId", familyId);
                        cmd.Parameters.AddWithValue("@Name", p.ParameterName);
                        cmd.Parameters.AddWithValue("@Type", p.ParameterType ?? DatabaseConstants.FALLBACK_UNKNOWN);
                        cmd.Parameters.AddWithValue("@IsInstance", p.IsInstance ? 1 : 0);
                        cmd.Parameters.AddWithValue("@Value", (object)p.Value ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        #endregion

        #region FamilyCollection

        /// <summary>
        /// Maps each collection row to a CollectionItem. FamilyCount must be numeric because of
        /// Convert.ToInt32, and an unparsable CreatedAt becomes the current local time.
        /// </summary>
        public List<CollectionItem> GetCollections()
        {
            var collections = new List<CollectionItem>();
            var dt = _sqlite.ExecuteQuery(SqlQueries.SelectAllCollections);

            foreach (System.Data.DataRow row in dt.Rows)
            {
                collections.Add(new CollectionItem
                {
                    Id = row["Id"].ToString(),
                    Name = row["Name"].ToString(),
                    Description = row["Description"]?.ToString(),
                    Icon = row["Icon"]?.ToString() ?? DatabaseConstants.ICON_FOLDER,
                    FamilyCount = Convert.ToInt32(row["FamilyCount"]),
                    CreatedAt = DateTime.TryParse(row["CreatedAt"].ToString(), out var dt_) ? dt_ : DateTime.Now
                });
            }

            return collections;
        }

        /// <summary>
        /// A null description is stored as DB null and a null icon as ICON_FOLDER. The date is
        /// written in the same ISO text format that GetCollections parses.
        /// </summary>
        public void SaveCollection(CollectionItem collection)
        {
            var sql = SqlQueries.InsertCollection;
            _sqlite.ExecuteNonQuery2(sql,
                new SQLiteParameter("@Id", collection.Id),
                new SQLiteParameter("@Name", collection.Name),
                new SQLiteParameter("@Description", (object)collection.Description ?? DBNull.Value),
                new SQLiteParameter("@Icon", collection.Icon ?? DatabaseConstants.ICON_FOLDER),
                new SQLiteParameter("@CreatedAt", collection.CreatedAt.ToString(DatabaseConstants.DATETIME_FORMAT_ISO)));
        }

        public void DeleteCollection(string id)
        {
            // Membership links are removed before the collection row, in two separate calls with
            // no shared transaction.
            _sqlite.ExecuteNonQuery2(SqlQueries.DeleteCollectionFamilies, new SQLiteParameter("@Id", id));
            _sqlite.ExecuteNonQuery2(SqlQueries.DeleteCollection, new SQLiteParameter("@Id", id));
        }

        /// <summary>
        /// 向收藏夹添加族文件
        /// </summary>
        public void AddCollectionFamilyLink(string collectionId, string familyId)
        {
            // Adds one collection-to-family link. Whether a repeated pair is rejected or ignored
            // is decided by InsertCollectionFamily.
            var sql = SqlQueries.InsertCollectionFamily;
            _sqlite.ExecuteNonQuery2(sql,
                new SQLiteParameter("@CollectionId", collectionId),
                new SQLiteParameter("@FamilyId", familyId));
        }

        /// <summary>
        /// 从收藏夹中移除族文件
        /// </summary>
        public void RemoveCollectionFamilyLink(string collectionId, string familyId)
        {
            // Removes only the link for this exact collection and family pair. The family record
            // itself stays.
            var sql = SqlQueries.DeleteCollectionFamilyById;
            _sqlite.ExecuteNonQuery2(sql,
                new SQLiteParameter("@CollectionId", collectionId),
                new SQLiteParameter("@FamilyId", familyId));
        }

        /// <summary>
        /// 获取收藏夹中的族文件 ID
        /// </summary>
        public List<string> GetCollectionMemberIds(string collectionId)
        {
            // Returns ids only. Callers that need records look each one up, for example with
            // GetFamilyById.
            var familyIds = new List<string>();
            var sql = SqlQueries.SelectCollectionFamilyIds;
            var dt = _sqlite.ExecuteQuery(sql, new SQLiteParameter("@Id", collectionId));
            foreach (System.Data.DataRow row in dt.Rows)
            {
                familyIds.Add(row["FamilyId"].ToString());
            }
            return familyIds;
        }

        #endregion

        #region 文件夹扫描

        /// <summary>
        /// 获取文件夹树结构（深度混合扫描）
        /// </summary>
        public List<FolderNode> GetFolderTree(string rootPath = null, string parentId = null)
        {
            // Builds one root node per library. rootPath is compared with library Id, and TAG_ALL
            // or an empty value means all libraries.
            var result = new List<FolderNode>();
            var libraries = GetLibraryItems();
            
            if (!string.IsNullOrEmpty(rootPath) && rootPath != DatabaseConstants.TAG_ALL)
            {
                libraries = libraries.FindAll(l => l.Id == rootPath);
            }

            foreach (var lib in libraries)
            {
                // Libraries with a blank path are left out of the tree entirely.
                if (string.IsNullOrWhiteSpace(lib.Path)) continue;

                // The local pattern is the trimmed root plus "/" and "%", and the network pattern
                // is the bare root plus "%". Both are bound together with the library id.
                var libRootPath = lib.Path.TrimEnd('\\', '/');
                string libPathPrefix = libRootPath + "/";

                var libNode = new FolderNode
                {
                    Name = lib.Name,
                    FullPath = libRootPath,
                    RelativePath = "",
                    IsExpanded = false
                };

                // 通过 SQL 直接获取所有相关族的 FilePath，避免全量 FamilyItem 的 N+1 查询和内存开销
                string deepSql = SqlQueries.SelectFilePathsByLibrary;
                var fpParams = new[] {
                    new SQLiteParameter("@LibId", lib.Id),
                    new SQLiteParameter("@FilePathLocal", libPathPrefix + "%"),
                    new SQLiteParameter("@FilePathNetwork", libRootPath + "%")
                };
                var dtFilePaths = _sqlite.ExecuteQuery(deepSql, fpParams);
                
                // Counts files per immediate directory, ignoring case. For example,
                // "D:\Lib\A\x.rfa", "D:\Lib\A\y.rfa" and "D:\Lib\A\B\z.rfa" give {D:\Lib\A: 2,
                // D:\Lib\A\B: 1}.
                var directCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (System.Data.DataRow fpRow in dtFilePaths.Rows)
                {
                    string fp = fpRow[DatabaseConstants.COL_FILE_PATH]?.ToString();
                    if (string.IsNullOrEmpty(fp)) continue;
                    // Paths with no directory part are skipped. Trailing separators are trimmed so
                    // the keys match the trimmed disk paths.
                    string? dir = System.IO.Path.GetDirectoryName(fp);
                    if (string.IsNullOrEmpty(dir)) continue;
                    
                    dir = dir.TrimEnd('\\', '/');
                    if (directCounts.ContainsKey(dir)) directCounts[dir]++;
                    else directCounts[dir] = 1;
                }

                var allChildNodes = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase);
                allChildNodes[libRootPath] = libNode;

                // Directories come from two sources: those holding stored families and those found
                // on disk. A missing root or any listing error leaves only the database-derived
                // set, because the exception is swallowed.
                var allDirPaths = new HashSet<string>(directCounts.Keys, StringComparer.OrdinalIgnoreCase);
                if (System.IO.Directory.Exists(libRootPath))
                {
                    try
                    {
                        foreach (var d in System.IO.Directory.GetDirectories(libRootPath, DatabaseConstants.FALLBACK_STAR, System.IO.SearchOption.AllDirectories))
                        {
                            allDirPaths.Add(d.TrimEnd('\\', '/'));
                        }
                    }
                    catch { }
                }

                var sortedPaths = new List<string>(allDirPaths);
                // Only paths under the root and longer than it become children, so the root itself
                // is never added twice.
                var childPaths = sortedPaths.FindAll(d => d.StartsWith(libRootPath, StringComparison.OrdinalIgnoreCase) && d.Length > libRootPath.Length);
                
                // Sorting by length guarantees a parent path is handled before any of its
                // children, since a parent is always shorter. Each child can then find its parent
                // node already in allChildNodes.
                childPaths.Sort((a, b) => a.Length.CompareTo(b.Length));

                foreach (var dirPath in childPaths)
                {
                    // When the parent directory has no node, the folder is attached to the library
                    // root. For example, with root D:\Lib and only D:\Lib\A\B known from the
                    // database, B hangs directly under the root with Name "B" and RelativePath
                    // "A\B".
                    var parentPath = System.IO.Path.GetDirectoryName(dirPath)?.TrimEnd('\\', '/');
                    if (string.IsNullOrEmpty(parentPath) || !allChildNodes.ContainsKey(parentPath))
                    {
                        parentPath = libRootPath;
                    }

                    var parentNode = allChildNodes[parentPath];
                    var dirName = System.IO.Path.GetFileName(dirPath);
                    var relPath = dirPath.Substring(libRootPath.Length).TrimStart('\\', '/');

                    var node = new FolderNode
                    {
                        Name = dirName,
                        FullPath = dirPath,
                        RelativePath = relPath,
                        Parent = parentNode,
                        DirectFamilyCount = directCounts.TryGetValue(dirPath, out var cnt) ? cnt : 0
                    };

                    allChildNodes[dirPath] = node;
                    parentNode.Children.Add(node);
                }

                // Files that sit directly in the library root count toward the root's own direct
                // total.
                libNode.DirectFamilyCount = directCounts.TryGetValue(libRootPath, out var cLib) ? cLib : 0;

                // 自底向上递归聚合总数 (O(N))
                CalculateTotalCount(libNode);

                result.Add(libNode);
            }

            // 使用配置的排序规则
            var sortConfigStr = GetSetting("FolderSortOption", DatabaseConstants.SORT_BY_NAME_ASC);
            // A missing setting gives SORT_BY_NAME_ASC, and text that Enum.TryParse rejects falls
            // back to NameAsc. Enum.TryParse is case-sensitive here and also accepts numeric
            // strings.
            var sortOpt = FolderSortOption.NameAsc;
            if (Enum.TryParse(sortConfigStr, out FolderSortOption parsed)) sortOpt = parsed;
            SortFolders(result, sortOpt);

            return result;
        }

        /// <summary>
        /// Post-order sum: each node's total is its direct count plus its children's totals. For
        /// example, root 1, A 2, A\B 1 gives B = 1, A = 3 and root = 4.
        /// </summary>
        private static int CalculateTotalCount(FolderNode node)
        {
            int total = node.DirectFamilyCount;
            foreach (var child in node.Children)
            {
                total += CalculateTotalCount(child);
            }
            node.TotalFamilyCount = total;
            return total;
        }

        #endregion

        #region 全局配置

        /// <summary>
        /// Returns decimalValue when the key is missing or the query throws.
        /// </summary>
        public string GetSetting(string key, string decimalValue = "")
        {
            try
            {
                var dt = _sqlite.ExecuteQuery(SqlQueries.SelectGlobalConfig, new SQLiteParameter("@Key", key));
                if (dt.Rows.Count > 0)
                {
                    // A stored DB null reads as an empty string through DBNull.ToString, so
                    // decimalValue is used only when the row is absent.
                    return dt.Rows[0]["Value"]?.ToString() ?? decimalValue;
                }
            }
            catch { }
            return decimalValue;
        }

        /// <summary>
        /// A null value is stored as an empty string. Exceptions are swallowed, so callers get no
        /// signal that the write failed.
        /// </summary>
        public void SaveSetting(string key, string value)
        {
            try
            {
                _sqlite.ExecuteNonQuery2(SqlQueries.InsertOrUpdateGlobalConfig,
                    new SQLiteParameter("@Key", key),
                    new SQLiteParameter("@Value", value ?? ""));
            }
            catch { }
        }

        #endregion

        #region 排序方法

        /// <summary>
        /// 自然排序比较器（与 Windows 文件管理器逻辑一致：忽略大小写，按数值排序）
        /// </summary>
        public static int CompareNatural(string a, string b)
        {
            // Same reference (including both null) compares equal, and a lone null sorts before
            // any string.
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return -1;
            if (b == null) return 1;

            int ia = 0, ib = 0;
            int lenA = a.Length, lenB = b.Length;

            while (ia < lenA && ib < lenB)
            {
                char ca = a[ia], cb = b[ib];
                bool daA = char.IsDigit(ca), dbB = char.IsDigit(cb);

                // Runs of digits are compared as whole numbers. For example, "Level 2" and "Level
                // 10" match up to "Level ", then 2 < 10, so "Level 2" comes first.
                if (daA && dbB)
                {
                    long na = 0;
                    for (; ia < lenA && char.IsDigit(a[ia]); ia++) na = na * 10 + (a[ia] - '0');
                    long nb = 0;
                    for (; ib < lenB && char.IsDigit(b[ib]); ib++) nb = nb * 10 + (b[ib] - '0');
                    if (na != nb) return na.CompareTo(nb);
                    // Equal numbers with different digit counts, such as "07" and "7", do not
                    // decide the order here. The scan continues past both runs.
                    continue;
                }

                // Other characters are compared by their lower-cased invariant code, so "a" and
                // "A" tie and "a" sorts before "B".
                int cmp = char.ToLowerInvariant(ca).CompareTo(char.ToLowerInvariant(cb));
                if (cmp != 0) return cmp;
                ia++; ib++;
            }

            // When one string runs out first, the shorter one comes first. This also separates
            // equal numbers with leading zeros: "a7" (length 2) sorts before "a07" (length 3).
            return lenA.CompareTo(lenB);
        }

        /// <summary>
        /// 递归对文件夹树进行排序
        /// </summary>
        public static void SortFolders(IList<FolderNode> nodes, FolderSortOption option)
        {
            if (nodes == null || nodes.Count == 0) return;

            // Both count orders break ties by ascending natural name. NameDesc swaps the
            // arguments, and any other value uses NameAsc.
            Comparison<FolderNode> cmp = option switch
            {
                FolderSortOption.NameDesc => (a, b) => CompareNatural(b.Name, a.Name),
                FolderSortOption.CountDesc => (a, b) =>
                {
                    int c = b.TotalFamilyCount.CompareTo(a.TotalFamilyCount);
                    return c != 0 ? c : CompareNatural(a.Name, b.Name);
                },
                FolderSortOption.CountAsc => (a, b) =>
                {
                    int c = a.TotalFamilyCount.CompareTo(b.TotalFamilyCount);
                    return c != 0 ? c : CompareNatural(a.Name, b.Name);
                },
                _ => (a, b) => CompareNatural(a.Name, b.Name) // NameAsc 默认
            };

            SortFolders(nodes, cmp);
        }

        /// <summary>
        /// 递归对文件夹树进行排序（内部实现）
        /// </summary>
        private static void SortFolders(IList<FolderNode> nodes, Comparison<FolderNode> comparison)
        {
            // Sorts in place, level by level, using the same comparison for every depth.
            if (nodes == null || nodes.Count == 0) return;

            // Sorts a copy, then clears and refills the original list, so the caller's list
            // instance keeps its identity. List.Sort is not stable, so nodes that compare equal
            // can change relative order.
            var sortedNodes = nodes.ToList();
            sortedNodes.Sort(comparison);

            nodes.Clear();
            foreach (var node in sortedNodes)
            {
                // Children are sorted before their parent is re-added, so the whole subtree is
                // ordered once the top-level call returns.
                SortFolders(node.Children, comparison);
                nodes.Add(node);
            }
        }

        #endregion

        #region 数据映射

        /// <summary>
        /// Shared by every family read. FamilyId, FileName, FamilyName and the numeric columns are
        /// read directly, so queries must return them, and the numeric ones must be non-null for
        /// Convert to succeed.
        /// </summary>
        private FamilyItem MapRowToFamilyItem(System.Data.DataRow row)
        {
            var filePath = row[DatabaseConstants.COL_FILE_PATH]?.ToString() ?? "";
            var category = row[DatabaseConstants.COL_CATEGORY]?.ToString() ?? DatabaseConstants.FALLBACK_UNCATEGORIZED;

            // HostType and LibraryName are optional. When the query has no such column, the
            // fallbacks apply instead of the DataRow throwing.
            var hostType = row.Table.Columns.Contains(DatabaseConstants.COL_HOST_TYPE) && row[DatabaseConstants.COL_HOST_TYPE] != DBNull.Value
                ? row[DatabaseConstants.COL_HOST_TYPE].ToString()
                : DatabaseConstants.FALLBACK_UNKNOWN;

            // Unparsable LastModified, CreatedAt or UpdatedAt becomes the current local time.
            // LastUsedAt becomes null when it is DB null or unparsable, and IsFavorite is true
            // only for a stored 1.
            return new FamilyItem
            {
                FamilyId = row[DatabaseConstants.COL_FAMILY_ID].ToString(),
                LibraryId = row[DatabaseConstants.COL_LIBRARY_ID]?.ToString(),
                LibraryName = row.Table.Columns.Contains(DatabaseConstants.COL_LIBRARY_NAME) 
                    ? (row[DatabaseConstants.COL_LIBRARY_NAME]?.ToString() ?? DatabaseConstants.FALLBACK_DEFAULT)
                    : DatabaseConstants.FALLBACK_DEFAULT,
                FilePath = filePath,
                FileName = row[DatabaseConstants.COL_FILE_NAME].ToString(),
                FamilyName = row[DatabaseConstants.COL_FAMILY_NAME].ToString(),
                Category = category,
                RevitVersion = row[DatabaseConstants.COL_REVIT_VERSION]?.ToString() ?? DatabaseConstants.UNKNOWN_VERSION,
                TypeCount = Convert.ToInt32(row[DatabaseConstants.COL_TYPE_COUNT]),
                ParameterCount = Convert.ToInt32(row[DatabaseConstants.COL_PARAMETER_COUNT]),
                NestedFamilyCount = Convert.ToInt32(row[DatabaseConstants.COL_NESTED_FAMILY_COUNT]),
                FileSize = Convert.ToInt64(row[DatabaseConstants.COL_FILE_SIZE]),
                LastModified = DateTime.TryParse(row[DatabaseConstants.COL_LAST_MODIFIED].ToString(), out var lm) ? lm : DateTime.Now,
                FileHash = row[DatabaseConstants.COL_FILE_HASH]?.ToString(),
                ThumbnailPath = row[DatabaseConstants.COL_THUMBNAIL_PATH]?.ToString(),
                Status = row[DatabaseConstants.COL_STATUS]?.ToString() ?? DatabaseConstants.FAMILY_STATUS_ACTIVE,
                Tags = row[DatabaseConstants.COL_TAGS]?.ToString(),
                HealthScore = Convert.ToInt32(row[DatabaseConstants.COL_HEALTH_SCORE]),
                IsFavorite = Convert.ToInt32(row[DatabaseConstants.COL_IS_FAVORITE]) == 1,
                HostType = hostType,
                UsageCount = Convert.ToInt32(row[DatabaseConstants.COL_USAGE_COUNT]),
                LastUsedAt = row[DatabaseConstants.COL_LAST_USED_AT] != DBNull.Value && DateTime.TryParse(row[DatabaseConstants.COL_LAST_USED_AT].ToString(), out var lu) ? lu : null,
                CreatedAt = DateTime.TryParse(row[DatabaseConstants.COL_CREATED_AT].ToString(), out var cat) ? cat : DateTime.Now,
                UpdatedAt = DateTime.TryParse(row[DatabaseConstants.COL_UPDATED_AT].ToString(), out var ua) ? ua : DateTime.Now
            };
        }

        #endregion
    }
}
