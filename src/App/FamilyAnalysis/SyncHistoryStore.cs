/*
 * Reads and writes sync history rows, project-to-library mapping notes and the ignore list in a
 * local SQLite database. Every method opens its own connection from the shared SqliteDatabase and
 * disposes it before returning, so no connection stays open between calls and the methods need no
 * particular order. Nothing here creates the tables, so FamilySyncHistory, FamilySyncMappings and
 * OfficeLibraryFamilies must already exist. All values reach SQL as command parameters rather than
 * as text joined into the statement.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using RalroLix.FamilyManager.Sync.Models;

namespace App.FamilyAnalysis
{
    public class SyncHistoryStore
    {
        /// <summary>
        /// The only state, and it is shared by all methods; each call asks it for a new connection.
        /// </summary>
        private readonly SqliteDatabase _dbInitializer;

        public SyncHistoryStore() : this(null) { }
        public SyncHistoryStore(SqliteDatabase dbInitializer)
        {
            // Passing null, or using the parameterless constructor, gives a new default
            // SqliteDatabase.
            _dbInitializer = dbInitializer ?? new SqliteDatabase();
        }

        /// <summary>
        /// Saves a synchronization operation result to the database.
        /// </summary>
        public void SaveHistoryRecord(SyncHistoryRecord record)
        {
            // A null record is skipped silently, and nothing is written.
            if (record == null) return;
            using (var conn = _dbInitializer.OpenConnection())
            {
                using (var cmd = new SQLiteCommand(@"
                    INSERT INTO FamilySyncHistory (
                        HistoryId, ProjectName, ProjectPath, SourceFamilyName, TargetFamilyName, 
                        TargetLibraryPath, InstancesAffected, TypesMappedCount, ParametersPreservedCount, 
                        Result, WarningsCount, DetailsJson, Timestamp
                    ) VALUES (
                        @id, @projName, @projPath, @srcFam, @tgtFam, @tgtLib, @instAffected, 
                        @typesMap, @paramsPres, @result, @warnings, @details, @timestamp
                    )", conn))
                {
                    cmd.Parameters.AddWithValue("@id", record.HistoryId);
                    // Null strings are stored as empty strings, so reading them back gives ""
                    // rather than null.
                    cmd.Parameters.AddWithValue("@projName", record.ProjectName ?? "");
                    cmd.Parameters.AddWithValue("@projPath", record.ProjectPath ?? "");
                    cmd.Parameters.AddWithValue("@srcFam", record.SourceFamilyName ?? "");
                    cmd.Parameters.AddWithValue("@tgtFam", record.TargetFamilyName ?? "");
                    cmd.Parameters.AddWithValue("@tgtLib", record.TargetLibraryPath ?? "");
                    cmd.Parameters.AddWithValue("@instAffected", record.InstancesAffected);
                    cmd.Parameters.AddWithValue("@typesMap", record.TypesMappedCount);
                    cmd.Parameters.AddWithValue("@paramsPres", record.ParametersPreservedCount);
                    // The result is stored as the enum member name, and LoadHistoryRecords parses
                    // that name back.
                    cmd.Parameters.AddWithValue("@result", record.Result.ToString());
                    cmd.Parameters.AddWithValue("@warnings", record.WarningsCount);
                    cmd.Parameters.AddWithValue("@details", record.DetailsJson ?? "");
                    // A fixed-width, zero-padded, year-first format makes text order match time
                    // order, which the ORDER BY Timestamp DESC in LoadHistoryRecords relies on.
                    cmd.Parameters.AddWithValue("@timestamp", record.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Retrieves chronological synchronization history records.
        /// </summary>
        public List<SyncHistoryRecord> LoadHistoryRecords(string filterProject = null)
        {
            var list = new List<SyncHistoryRecord>();
            using (var conn = _dbInitializer.OpenConnection())
            {
                // Returns every row, or only the given project's rows, newest first.
                using (var cmd = new SQLiteCommand(filterProject == null
                    ? "SELECT * FROM FamilySyncHistory ORDER BY Timestamp DESC"
                    : "SELECT * FROM FamilySyncHistory WHERE ProjectName = @projName ORDER BY Timestamp DESC", conn))
                {
                    if (filterProject != null) cmd.Parameters.AddWithValue("@projName", filterProject);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var record = new SyncHistoryRecord
                            {
                                HistoryId = reader["HistoryId"].ToString(),
                                ProjectName = reader["ProjectName"].ToString(),
                                ProjectPath = reader["ProjectPath"].ToString(),
                                SourceFamilyName = reader["SourceFamilyName"].ToString(),
                                TargetFamilyName = reader["TargetFamilyName"].ToString(),
                                TargetLibraryPath = reader["TargetLibraryPath"].ToString(),
                                InstancesAffected = Convert.ToInt32(reader["InstancesAffected"]),
                                TypesMappedCount = Convert.ToInt32(reader["TypesMappedCount"]),
                                ParametersPreservedCount = Convert.ToInt32(reader["ParametersPreservedCount"]),
                                Result = Enum.TryParse<SyncResult>(reader["Result"].ToString(), out var res) ? res : SyncResult.Success,
                                WarningsCount = Convert.ToInt32(reader["WarningsCount"]),
                                DetailsJson = reader["DetailsJson"].ToString(),
                                Timestamp = DateTime.TryParse(reader["Timestamp"].ToString(), out var dt) ? dt : DateTime.Now
                            };
                            list.Add(record);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Records a mapping rule between project family and library family.
        /// </summary>
        public void SaveNote(string projectFamilyName, string officeLibraryFamilyName, string category)
        {
            // A null or empty library family name saves nothing, and the call returns without
            // touching the database.
            if (string.IsNullOrEmpty(officeLibraryFamilyName)) return;
            using (var conn = _dbInitializer.OpenConnection())
            {
                using (var cmd = new SQLiteCommand(@"
                    INSERT INTO FamilySyncMappings (MappingId, ProjectFamilyName, OfficeLibraryFamilyName, Category, CreatedAt)
                    VALUES (@id, @projFam, @libFam, @cat, @created)", conn))
                {
                    // A fresh id is made on each call, so saving the same pair twice adds a second
                    // row rather than replacing the first.
                    cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
                    cmd.Parameters.AddWithValue("@projFam", projectFamilyName ?? "");
                    // Only the library name is trimmed; the project family name and category are
                    // stored as given, with null turned into an empty string.
                    cmd.Parameters.AddWithValue("@libFam", officeLibraryFamilyName.Trim());
                    cmd.Parameters.AddWithValue("@cat", category ?? "");
                    cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Puts a family on the ignore list that LoadIgnoredNames reads: its OfficeLibraryFamilies
        /// row gets the IGNORED_SYNC: marker (with the note) added to its keywords.
        /// </summary>
        public void SaveIgnoredName(string familyName, string note)
        {
            if (string.IsNullOrEmpty(familyName)) return;
            using (var conn = _dbInitializer.OpenConnection())
            {
                using (var cmd = new SQLiteCommand(@"
                    INSERT INTO OfficeLibraryFamilies (FamilyName, Keywords, IsLegacy) VALUES (@name, @keywords, 0)
                    ON CONFLICT(FamilyName) DO UPDATE SET Keywords = COALESCE(Keywords, '') || ' ' || excluded.Keywords", conn))
                {
                    cmd.Parameters.AddWithValue("@name", familyName);
                    cmd.Parameters.AddWithValue("@keywords", "IGNORED_SYNC:" + (note ?? ""));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Retrieves family names marked as ignored for synchronization.
        /// </summary>
        public HashSet<string> LoadIgnoredNames(string category = null)
        {
            // A case-insensitive set, so names that differ only in case collapse into one entry
            // and lookups ignore case.
            var ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var conn = _dbInitializer.OpenConnection())
            {
                // A family counts as ignored if Keywords contains the IGNORED_SYNC: marker or the
                // text "Family Editor", or if IsLegacy is 1; any one condition is enough.
                using (var cmd = new SQLiteCommand("SELECT FamilyName FROM OfficeLibraryFamilies WHERE Keywords LIKE '%IGNORED_SYNC:%' OR Keywords LIKE '%Family Editor%' OR IsLegacy = 1", conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ignored.Add(reader.GetString(0));
                        }
                    }
                }
            }
            return ignored;
        }
    }
}
