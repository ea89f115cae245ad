/*
 * Builds fingerprints of library entries, scores how alike two entries are by name, parameter list
 * and type list, and keeps the data in a local SQLite file. FingerprintBuilder trims, lowercases
 * and sorts type and parameter names, hashes them with MD5, and folds category and type count into
 * one structural hash, so entries with the same structure hash equally whatever order their lists
 * are in. NameNormalizer strips the extension, a trailing version and filler words before names
 * are compared. The name, parameter and type scores all lean on SimilarityEngine and round to
 * three decimals. SchemaInitializer creates or empties the tables through SqliteDatabase, which
 * opens a fresh connection per call after a one-time native library load.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using RalroLix.FamilyManager.Duplicates.Models;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.Helpers;

namespace App.FamilyAnalysis
{
    // ==================== FingerprintBuilder ====================

    public static class FingerprintBuilder
    {
        /// <summary>
        /// 从 FamilyItem 生成指纹
        /// </summary>
        public static FamilyFingerprint BuildFingerprint(
            FamilyItem family,
            List<FamilyTypeItem> types = null,
            List<FamilyParameterItem> parameters = null)
        {
            // A null entry yields null instead of a fingerprint, so callers must check before
            // storing the result.
            if (family == null)
            {
                return null;
            }

            // 使用已有的 Types 和 Parameters
            string normalizedName = NameNormalizer.NormalizeName(family.FamilyName);
            // A null category becomes empty so that the ToLowerInvariant call in the structural
            // string cannot throw.
            string category = family.Category ?? "";

            // Explicit arguments win over the entry's own lists, and an empty list stands in when
            // both are null, so the counts and joins below always have a list to work on.
            types = types ?? family.Types ?? new List<FamilyTypeItem>();
            parameters = parameters ?? family.Parameters ?? new List<FamilyParameterItem>();

            // 提取去重、排序的名称列表
            var typeNames = types
                .Select(x => x.TypeName?.Trim().ToLowerInvariant())
                .Where(x => !string.IsNullOrEmpty(x))
                .OrderBy(x => x)
                .ToList();

            // Parameter names get the same treatment as type names: trimmed, lowercased, blanks
            // dropped and sorted. Repeated names stay in the list, so an entry listing a name
            // twice hashes differently from one listing it once.
            var parameterNames = parameters
                .Select(x => x.ParameterName?.Trim().ToLowerInvariant())
                .Where(x => !string.IsNullOrEmpty(x))
                .OrderBy(x => x)
                .ToList();

            // 生成拼接字符串
            string typeNamesJoined = string.Join("|", typeNames);
            // Names are joined with a pipe, so types "B" and " a" become "a|b" after sorting.
            string paramNamesJoined = string.Join("|", parameterNames);

            // 生成 MD5 哈希
            string typeNamesHash = ComputeHash(typeNamesJoined);
            // An empty list joins to an empty string, for which ComputeHash returns "" rather than
            // a digest, so every entry without names shares an empty hash here.
            string paramNamesHash = ComputeHash(paramNamesJoined);

            // 结构哈希 = category + typeCount + 类型名 + 参数名
            var structParts = $"{category.ToLowerInvariant()}|{types.Count}|{typeNamesJoined}|{paramNamesJoined}";
            // The structural string uses the raw list count, blanks included, while the name parts
            // exclude blanks; for example category "Doors", types "A" and "B" and parameter "H"
            // give "doors|2|a|b|h". The string always holds pipes, so this hash is never empty.
            string structuralHash = ComputeHash(structParts);

            // TypeCount and ParameterCount fall back to the entry's stored counts when the lists
            // are empty, so a fingerprint built without loaded lists still carries counts;
            // UpdatedAt is local time.
            return new FamilyFingerprint
            {
                FamilyId = family.FamilyId,
                NormalizedName = normalizedName,
                Category = category,
                StructuralHash = structuralHash,
                TypeNamesHash = typeNamesHash,
                ParamNamesHash = paramNamesHash,
                TypeCount = types.Count > 0 ? types.Count : family.TypeCount,
                ParameterCount = parameters.Count > 0 ? parameters.Count : family.ParameterCount,
                FileSize = family.FileSize,
                FileHash = family.FileHash,
                LastModified = family.LastModified,
                UpdatedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Produces the MD5 digest of the UTF-8 bytes as 32 lowercase hex characters; null or empty
        /// text gives "".
        /// </summary>
        private static string ComputeHash(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
                // BitConverter writes pairs as "AB-CD-…", so the dashes are removed and the text
                // is lowercased to form a plain hex string.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}

namespace App.FamilyAnalysis
{
    // ==================== NameNormalizer ====================

    public static class NameNormalizer
    {
        /// <summary>
        /// 标准化族名
        /// </summary>
        public static string NormalizeName(string name)
        {
            // Null, empty or whitespace-only names all normalize to the empty string.
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            // The original name is kept apart from result because the fallback at the end needs
            // it. After the extension step, a trailing "-", "_" or "." plus an optional "v" and
            // dotted digits is replaced by a space, so "Door_v2.0" becomes "Door ". Splitting uses
            // spaces only, so "Door_Single" stays one word.
            string result = name;

            // 1. 移除扩展名
            if (result.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            {
                // Only a trailing ".rfa", in any letter case, is cut off; "Door.RFA" becomes
                // "Door".
                result = result.Substring(0, result.Length - ".rfa".Length);
            }

            // 2. 移除版本号（-1.0, v2.0 等）
            result = System.Text.RegularExpressions.Regex.Replace(result, @"[-_\.](v?\d+(?:\.\d+)*)$", " ");

            // 3. 按分隔符拆分
            var words = result.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToLowerInvariant())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            // 4. 移除无意义词汇
            if (words.Count > 1)
            {
                // Filtering runs only when there is more than one word, so a lone "family"
                // survives. Ignored words are matched without regard to case and pure-digit words
                // are dropped, so "standard door 900" becomes "door".
                words = words.Where(x => !IgnoredWords.Contains(x) && !System.Text.RegularExpressions.Regex.IsMatch(x, @"^\d+$")).ToList();
            }

            // If every word was filtered out, the trimmed, lowercased original is returned with
            // its extension and version intact, so "Type Family.rfa" becomes "type family.rfa".
            if (words.Count == 0)
            {
                return name.Trim().ToLowerInvariant();
            }

            // Words are rejoined with single spaces, so runs of spaces in the input collapse.
            return string.Join(" ", words);
        }

        /// <summary>
        /// 计算两个族名相似度
        /// </summary>
        public static double NameSimilarity(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(second))
            {
                // Two blank names count as identical.
                return 1.0;
            }

            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                // Exactly one blank name scores zero, whatever the other name is.
                return 0.0;
            }

            string normalizedFirst = NormalizeName(first);
            string normalizedSecond = NormalizeName(second);

            // Equal normalized forms short-circuit to 1.0; "Door.rfa" and "door-1.0" both
            // normalize to "door".
            if (normalizedFirst == normalizedSecond)
            {
                return 1.0;
            }

            // The character-level score comes from SimilarityEngine on the normalized forms, not
            // the raw names.
            double stringScore = SimilarityEngine.CalculateStringSimilarity(normalizedFirst, normalizedSecond);

            string[] firstWords = normalizedFirst.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] secondWords = normalizedSecond.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The word-level score compares the sets of words left after normalization.
            double wordScore = SimilarityEngine.CalculateJaccardSimilarity(firstWords, secondWords);

            // Both scores weigh equally; a string score of 0.8 and a word score of 0.5 give 0.65.
            return Math.Round(stringScore * 0.5 + wordScore * 0.5, 3);
        }

        /// <summary>
        /// Matching is case-insensitive and includes unit tokens, so "Desk 1200 mm" normalizes to
        /// "desk".
        /// </summary>
        private static readonly HashSet<string> IgnoredWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "族", "类型", "标准", "默认", "通用", "新建", "副本", "复制",
            "家具", "构件", "设备", "系统", "套件", "模块", "项目", "文件",
            "文档", "数据", "信息", "管理", "维护", "h", "mm", "cm", "m",
            "ft", "in", "pc", "set", "kit", "type", "family", "standard",
            "default", "common", "new", "copy", "version", "v"
        };
    }
}

namespace App.FamilyAnalysis
{
    // ==================== ParameterSimilarity ====================

    public static class ParameterSimilarity
    {
        /// <summary>
        /// 检查两个族的参数兼容性
        /// </summary>
        public static double ComputeScore(
            List<FamilyParameterItem> first,
            List<FamilyParameterItem> second,
            int firstCount,
            int secondCount)
        {
            if ((first == null || first.Count == 0) && (second == null || second.Count == 0))
            {
                // With no lists on either side, the stored counts decide: 10 and 8 give 0.8, and
                // two zero counts give 1.0.
                int max = Math.Max(firstCount, secondCount);
                int min = Math.Min(firstCount, secondCount);
                return max == 0 ? 1.0 : Math.Round((double)min / max, 3);
            }

            // Names are compared as given, without the trimming and lowercasing the fingerprint
            // applies; blank names are dropped and a null list becomes empty.
            List<string> firstNames = first?.Select(p => p.ParameterName).Where(p => !string.IsNullOrEmpty(p)).ToList() ?? new List<string>();
            List<string> secondNames = second?.Select(p => p.ParameterName).Where(p => !string.IsNullOrEmpty(p)).ToList() ?? new List<string>();

            if (firstNames.Count == 0 && secondNames.Count == 0)
            {
                // Reached when lists were present but held only blank names.
                return 1.0;
            }

            if (firstNames.Count == 0 || secondNames.Count == 0)
            {
                // One side with names and the other without gets a fixed low score of 0.2 rather
                // than zero.
                return 0.2;
            }

            double jaccard = SimilarityEngine.CalculateJaccardSimilarity(firstNames, secondNames);

            int maxCount = Math.Max(firstNames.Count, secondNames.Count);
            // Both lists are non-empty here, so maxCount is at least one and the division is
            // defined.
            double countRatio = (double)Math.Min(firstNames.Count, secondNames.Count) / maxCount;

            // Name overlap weighs 0.75 and size ratio 0.25; a Jaccard of 0.5 with 4 and 5 names
            // gives 0.375 + 0.2 = 0.575.
            return Math.Round(jaccard * 0.75 + countRatio * 0.25, 3);
        }
    }
}

namespace App.FamilyAnalysis
{
    // ==================== TypeSimilarity ====================

    public static class TypeSimilarity
    {
        /// <summary>
        /// 检查两个族的类型结构兼容性
        /// </summary>
        public static double ComputeScore(
            List<FamilyTypeItem> first,
            List<FamilyTypeItem> second,
            int firstCount,
            int secondCount)
        {
            if ((first == null || first.Count == 0) && (second == null || second.Count == 0))
            {
                // Same count fallback as for parameters: 3 and 6 stored types give 0.5, and two
                // zero counts give 1.0.
                int max = Math.Max(firstCount, secondCount);
                int min = Math.Min(firstCount, secondCount);
                return max == 0 ? 1.0 : Math.Round((double)min / max, 3);
            }

            // Type names are compared untrimmed and case-sensitively here; blanks are dropped and
            // a null list becomes empty.
            List<string> firstNames = first?.Select(t => t.TypeName).Where(t => !string.IsNullOrEmpty(t)).ToList() ?? new List<string>();
            List<string> secondNames = second?.Select(t => t.TypeName).Where(t => !string.IsNullOrEmpty(t)).ToList() ?? new List<string>();

            if (firstNames.Count == 0 && secondNames.Count == 0)
            {
                return 1.0;
            }

            if (firstNames.Count == 0 || secondNames.Count == 0)
            {
                // One side with type names and the other without scores a fixed 0.2.
                return 0.2;
            }

            double jaccard = SimilarityEngine.CalculateJaccardSimilarity(firstNames, secondNames);

            int maxCount = Math.Max(firstNames.Count, secondNames.Count);
            double countRatio = (double)Math.Min(firstNames.Count, secondNames.Count) / maxCount;

            // Type overlap weighs 0.7 and size ratio 0.3; a Jaccard of 0.5 with 2 and 4 types
            // gives 0.35 + 0.15 = 0.5.
            return Math.Round(jaccard * 0.7 + countRatio * 0.3, 3);
        }
    }
}

namespace App.FamilyAnalysis
{
    // ==================== SchemaInitializer ====================

    public class SchemaInitializer
    {
        /// <summary>
        /// Both schema operations open their connections through this one instance.
        /// </summary>
        private readonly SqliteDatabase database;

        public SchemaInitializer() : this(null)
        {
        }

        public SchemaInitializer(SqliteDatabase database)
        {
            // A null argument, including the call from the parameterless constructor, gets a
            // default SqliteDatabase.
            this.database = database ?? new SqliteDatabase();
        }

        /// <summary>
        /// 初始化数据库表结构
        /// </summary>
        public void CreateSchema()
        {
            // Every statement uses IF NOT EXISTS, so CreateSchema can run on each start without
            // touching existing tables or rows.
            using (var connection = database.OpenConnection())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    // All tables and indexes are created in one transaction, so a failure leaves
                    // none of this call's changes behind.
                    try
                    {
                        // 创建元数据表
                        Execute(connection, "CREATE TABLE IF NOT EXISTS metadata (key TEXT PRIMARY KEY, value TEXT)");

                        // 创建族主表
                        Execute(connection, @"
                            CREATE TABLE IF NOT EXISTS families (
                                familyId TEXT PRIMARY KEY,
                                fileHash TEXT,
                                filePath TEXT,
                                originalPath TEXT,
                                familyName TEXT,
                                category TEXT,
                                fileSize INTEGER,
                                lastModified TEXT,
                                updatedAt TEXT,
                                typeCount INTEGER,
                                parameterCount INTEGER,
                                sourceType TEXT
                            )");

                        // 创建类型表
                        Execute(connection, @"
                            CREATE TABLE IF NOT EXISTS family_type (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                familyId TEXT,
                                typeName TEXT
                            )");

                        // 创建参数表
                        Execute(connection, @"
                            CREATE TABLE IF NOT EXISTS family_parameter (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                familyId TEXT,
                                parameterName TEXT,
                                isInstance INTEGER,
                                isReporting INTEGER
                            )");

                        // 创建指纹表
                        Execute(connection, @"
                            CREATE TABLE IF NOT EXISTS family_fingerprint (
                                familyId TEXT PRIMARY KEY,
                                normalizedName TEXT,
                                category TEXT,
                                structuralHash TEXT,
                                typeNamesHash TEXT,
                                paramNamesHash TEXT,
                                typeCount INTEGER,
                                parameterCount INTEGER,
                                fileSize INTEGER,
                                fileHash TEXT,
                                lastModified TEXT,
                                updatedAt TEXT
                            )");

                        // 创建相似关系表
                        Execute(connection, @"
                            CREATE TABLE IF NOT EXISTS duplicate_relation (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                sourceFamilyId TEXT,
                                targetFamilyId TEXT,
                                similarityScore REAL,
                                categoryScore REAL,
                                nameScore REAL,
                                structureScore REAL,
                                parameterScore REAL,
                                typeStructureScore REAL,
                                confidence TEXT,
                                reason TEXT,
                                createdAt TEXT
                            )");

                        // 创建族组表
                        Execute(connection, @"
                            CREATE TABLE IF NOT EXISTS duplicate_group (
                                groupId TEXT PRIMARY KEY,
                                groupName TEXT,
                                category TEXT,
                                groupType TEXT,
                                familyCount INTEGER,
                                highestConfidence TEXT,
                                averageScore REAL,
                                createdAt TEXT,
                                updatedAt TEXT
                            )");

                        // 创建族组成员表
                        Execute(connection, @"
                            CREATE TABLE IF NOT EXISTS duplicate_group_member (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                groupId TEXT,
                                familyId TEXT,
                                isRecommendedKeep INTEGER
                            )");

                        // 创建人工复核表
                        Execute(connection, @"
                            CREATE TABLE IF NOT EXISTS duplicate_review (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                relationId INTEGER,
                                reviewer TEXT,
                                decision TEXT,
                                note TEXT,
                                reviewedAt TEXT
                            )");

                        // 创建索引（幂等）
                        Execute(connection, "CREATE INDEX IF NOT EXISTS idx_families_filehash ON families(fileHash)");
                        Execute(connection, "CREATE INDEX IF NOT EXISTS idx_families_name ON families(familyName)");
                        Execute(connection, "CREATE INDEX IF NOT EXISTS idx_families_category ON families(category)");
                        // Equal structural hashes are looked up through this index when searching
                        // for structurally identical entries.
                        Execute(connection, "CREATE INDEX IF NOT EXISTS idx_family_fingerprint_structuralhash ON family_fingerprint(structuralHash)");
                        Execute(connection, "CREATE INDEX IF NOT EXISTS idx_family_fingerprint_category ON family_fingerprint(category)");
                        // Relations are indexed on both ends so an entry's relations can be found
                        // whether it is the source or the target.
                        Execute(connection, "CREATE INDEX IF NOT EXISTS idx_duplicate_relation_source ON duplicate_relation(sourceFamilyId)");
                        Execute(connection, "CREATE INDEX IF NOT EXISTS idx_duplicate_relation_target ON duplicate_relation(targetFamilyId)");
                        Execute(connection, "CREATE INDEX IF NOT EXISTS idx_duplicate_relation_score ON duplicate_relation(similarityScore)");

                        // The tables of the catalogue, duplicate groups, project audit and sync history.
                        foreach (var statement in RalroLix.FamilyManager.Services.SqlQueries.CreateTables) Execute(connection, statement);

                        // Commit runs only after every table and index statement has succeeded.
                        transaction.Commit();
                    }
                    catch (Exception)
                    {
                        // The transaction is rolled back and the original exception rethrown to
                        // the caller.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 清空数据库
        /// </summary>
        public void ResetDatabase()
        {
            // Empties every table but keeps tables and indexes, so CreateSchema is not needed
            // afterwards.
            using (var connection = database.OpenConnection())
            {
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        var tableNames = new List<string>();
                        // sqlite_master lists every table in the file, including sqlite_sequence,
                        // so AUTOINCREMENT counters are cleared along with the data.
                        using (var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table'", connection))
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // All names are read and the reader is disposed before any DELETE
                                // runs on the same connection.
                                tableNames.Add(reader.GetString(0));
                            }
                        }

                        foreach (var table in tableNames)
                        {
                            // Embedded double quotes are doubled and the name is wrapped in
                            // quotes, so any table name forms a valid identifier.
                            Execute(connection, $"DELETE FROM \"{table.Replace("\"", "\"\"")}\"");
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }

            // 执行 VACUUM
            try
            {
                // VACUUM cannot run inside a transaction, so it uses a new connection after the
                // commit; its errors are ignored because the rows are already gone.
                using (var connection = database.OpenConnection())
                {
                    Execute(connection, "VACUUM");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs a statement without parameters on the given connection, inside whatever transaction
        /// that connection has open.
        /// </summary>
        private void Execute(SQLiteConnection connection, string sql)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}

namespace App.FamilyAnalysis
{
    // ==================== SqliteDatabase ====================

    public class SqliteDatabase
    {
        /// <summary>
        /// Cached for the whole process and shared by every instance; it is filled on the first
        /// call to GetDatabasePath.
        /// </summary>
        private static string databasePath;
        /// <summary>
        /// Set once the candidate search finishes, so the search runs at most once per process
        /// unless it throws.
        /// </summary>
        private static bool nativeLibraryLoaded;

        /// <summary>
        /// Binds the Windows LoadLibrary function so a native file can be loaded by full path.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// 获取数据库文件路径
        /// </summary>
        public static string GetDatabasePath()
        {
            // The first call builds the path under the roaming application-data folder and creates
            // its directory if missing.
            if (string.IsNullOrEmpty(databasePath))
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RalroLix",
                    "family_library.db"
                );

                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                databasePath = path;
            }

            return databasePath;
        }

        /// <summary>
        /// 获取连接字符串
        /// </summary>
        public static string GetConnectionString()
        {
            // Pooling reuses connections across the many short-lived opens, and WAL journal mode
            // is requested for every connection.
            return $"Data Source={GetDatabasePath()};Pooling=true;Cache Size=55000;Journal Mode=WAL;";
        }

        /// <summary>
        /// 加载原生 DLL
        /// </summary>
        public static void LoadNativeLibraryOnce()
        {
            if (nativeLibraryLoaded)
            {
                return;
            }

            try
            {
                // Paths are tried in order: a "v" subfolder and then the folder of this assembly,
                // then the same two under the application base directory.
                string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                string[] candidates = new[]
                {
                    Path.Combine(assemblyDirectory, "v", "j.b"),
                    Path.Combine(assemblyDirectory, "j.b"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "v", "j.b"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "j.b")
                };

                foreach (var path in candidates)
                {
                    if (File.Exists(path))
                    {
                        // Only the first existing candidate is loaded; the remaining paths are not
                        // checked.
                        LoadLibrary(path);
                        break;
                    }
                }

                // The flag is set even when no candidate exists, so there is no retry; if an
                // exception occurs first it stays false and the next call searches again.
                nativeLibraryLoaded = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 创建连接
        /// </summary>
        public SQLiteConnection OpenConnection()
        {
            // Every connection, including those from the helper methods below, triggers the
            // one-time native load first.
            LoadNativeLibraryOnce();
            var conn = new SQLiteConnection(GetConnectionString());
            // The opened connection belongs to the caller, who must dispose it.
            conn.Open();
            return conn;
        }

        /// <summary>
        /// 执行非查询
        /// </summary>
        public int ExecuteNonQuery2(string sql, params SQLiteParameter[] parameters)
        {
            // Each helper opens and disposes its own connection, so no transaction spans two
            // helper calls.
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                if (parameters != null && parameters.Length > 0)
                {
                    cmd.Parameters.AddRange(parameters);
                }
                // Returns the affected row count that ExecuteNonQuery reports.
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 执行标量查询
        /// </summary>
        public object ExecuteScalar2(string sql, params SQLiteParameter[] parameters)
        {
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                if (parameters != null && parameters.Length > 0)
                {
                    cmd.Parameters.AddRange(parameters);
                }
                // Returns the first column of the first row, or null when the query returns no
                // rows.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// 执行查询
        /// </summary>
        public System.Data.DataTable ExecuteQuery(string sql, params SQLiteParameter[] parameters)
        {
            using (var conn = OpenConnection())
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                if (parameters != null && parameters.Length > 0)
                {
                    cmd.Parameters.AddRange(parameters);
                }
                using (var adapter = new SQLiteDataAdapter(cmd))
                {
                    var dt = new System.Data.DataTable();
                    // The table is filled completely before the connection is disposed, so the
                    // result stays usable after return.
                    adapter.Fill(dt);
                    return dt;
                }
            }
        }
    }
}
