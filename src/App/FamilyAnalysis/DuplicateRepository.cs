/*
 * Persists duplicate-scan results and per-family fingerprints in the local SQLite database through
 * SqliteDatabase, using SQL text and parameter names held in Tables. Each group is saved as one
 * row, with its factor breakdown, reasons, differences and rationale serialized to JSON, plus one
 * row per member. Loading reverses this and rebuilds each member's FamilyItem from the columns its
 * query returns. Ignore decisions survive rescans because saving deletes only non-ignored groups.
 * SetIgnored and the removal methods also update review-queue rows for the same group.
 * Fingerprints are upserted one at a time and loaded together into a dictionary.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using RalroLix;
using RalroLix.FamilyManager;
using RalroLix.FamilyManager.Duplicates;
using RalroLix.FamilyManager.Duplicates.Models;
using RalroLix.FamilyManager.Models;
using Newtonsoft.Json;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Handles persistence of duplicate scan results and fingerprint data.
    /// </summary>
    public class DuplicateRepository
    {
        /// <summary>
        /// Every query in this class goes through this helper; the multi-statement methods open
        /// their own connection from it so that all their statements share one transaction.
        /// </summary>
        private readonly SqliteDatabase _dbHelper;

        /// <summary>
        /// Chains to the other constructor with null, which then creates a default SqliteDatabase.
        /// </summary>
        public DuplicateRepository()
            : this(null)
        {
        }

        /// <summary>
        /// Passing null gives a new default instance, so the field is never null after
        /// construction.
        /// </summary>
        public DuplicateRepository(SqliteDatabase dbHelper)
        {
            _dbHelper = dbHelper ?? new SqliteDatabase();
        }

        #region Duplicate Groups CRUD

        /// <summary>
        /// Save a list of duplicate groups to database (replace existing non-ignored groups).
        /// </summary>
        public void SaveGroups(List<DuplicateGroup> groups)
        {
            // A null or empty list returns before anything is deleted, so an empty scan result
            // leaves the previously saved groups in place; ClearGroups is what empties them.
            if (groups == null || groups.Count == 0) return;

            // One connection and one transaction cover the delete and all inserts, so either the
            // whole new result set replaces the old one or nothing changes.
            using (var conn = _dbHelper.OpenConnection())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            {
                try
                {
                    // Clear all non-ignored scan results
                    using (var cmd = new SQLiteCommand(Tables.DeleteNonIgnoredDuplicateGroups, conn))
                    {
                        // Ignored groups are kept by this delete, which is what lets the check
                        // below carry an ignore decision over to a group that a new scan finds
                        // again.
                        cmd.ExecuteNonQuery();
                    }

                    foreach (var group in groups)
                    {
                        // Check if this group was previously ignored (same GroupId)
                        using (var checkCmd = new SQLiteCommand(Tables.SelectDuplicateGroupExists, conn))
                        {
                            // The check runs after the delete, so a row still found for this
                            // GroupId is one the delete left in place, that is, an ignored group.
                            // The caller's group object is then marked ignored in place and saved
                            // with the flag set. The carry-over happens only when a new scan
                            // produces the same GroupId.
                            checkCmd.Parameters.AddWithValue(Tables.ParamGroupId, group.GroupId);
                            if ((long)checkCmd.ExecuteScalar() > 0)
                            {
                                group.IsIgnored = true;
                            }
                        }

                        // Insert group
                        using (var cmd = new SQLiteCommand(Tables.InsertDuplicateGroup, conn))
                        {
                            cmd.Parameters.AddWithValue(Tables.ParamGroupId, group.GroupId);
                            cmd.Parameters.AddWithValue(Tables.ParamGroupName, group.GroupName);
                            cmd.Parameters.AddWithValue(Tables.ParamCategory, group.Category ?? "");
                            cmd.Parameters.AddWithValue(Tables.ParamAvgSimilarity, group.AverageSimilarity);
                            // The tier is stored by enum name and read back with Enum.TryParse in
                            // LoadGroups, so renaming an enum member leaves older rows at the
                            // default tier.
                            cmd.Parameters.AddWithValue(Tables.ParamTier, group.Tier.ToString());
                            cmd.Parameters.AddWithValue(Tables.ParamSuggestedPrimaryId, group.SuggestedPrimaryId ?? "");
                            cmd.Parameters.AddWithValue(Tables.ParamMemberCount, group.FamilyCount);
                            // List and breakdown properties are stored as JSON text; LoadGroups
                            // deserializes them back into the same types.
                            cmd.Parameters.AddWithValue(Tables.ParamFactorsJson, JsonConvert.SerializeObject(group.Factors));
                            cmd.Parameters.AddWithValue(Tables.ParamReasonsJson, JsonConvert.SerializeObject(group.SharedReasons));
                            cmd.Parameters.AddWithValue(Tables.ParamDifferencesJson, JsonConvert.SerializeObject(group.Differences));
                            cmd.Parameters.AddWithValue(Tables.ParamRationaleJson, JsonConvert.SerializeObject(group.PrimaryRationale));
                            cmd.Parameters.AddWithValue(Tables.ParamIgnored, group.IsIgnored ? 1 : 0);
                            // Dates are written as text in AppConstants.DatabaseDateFormat and
                            // read back with DateTime.TryParse, so that format must stay parseable
                            // or loaded groups get the current time instead.
                            cmd.Parameters.AddWithValue(Tables.ParamAnalyzedAt, group.AnalyzedAt.ToString(AppConstants.DatabaseDateFormat));

                            cmd.ExecuteNonQuery();
                        }

                        // Insert group members
                        foreach (var member in group.Members)
                        {
                            // Members without a loaded family are skipped because the family id
                            // keys the member row; the stored member count comes from FamilyCount,
                            // not from the number of rows actually written.
                            if (member.Family == null) continue;

                            using (var cmd = new SQLiteCommand(Tables.InsertDuplicateGroupMember, conn))
                            {
                                cmd.Parameters.AddWithValue(Tables.ParamGroupId, group.GroupId);
                                cmd.Parameters.AddWithValue(Tables.ParamFamilyId, member.Family.FamilyId);
                                cmd.Parameters.AddWithValue(Tables.ParamIsPrimary, member.IsSuggestedPrimary ? 1 : 0);
                                cmd.Parameters.AddWithValue(Tables.ParamScoreWithPrimary, member.ScoreWithPrimary);
                                cmd.Parameters.AddWithValue(Tables.ParamReasonsJson, JsonConvert.SerializeObject(member.ReasonsWithPrimary));
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    tx.Commit();
                }
                catch (System.Exception)
                {
                    // Any failure during the delete or the inserts undoes the whole batch,
                    // including the delete, before the exception is rethrown to the caller.
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Load duplicate groups from database.
        /// </summary>
        public List<DuplicateGroup> LoadGroups(bool includeIgnored = false)
        {
            var groups = new List<DuplicateGroup>();

            // By default only non-ignored groups are returned; passing true also returns the
            // ignored ones.
            string sql = includeIgnored ? Tables.SelectDuplicateGroupsIncludingIgnored : Tables.SelectDuplicateGroupsExcludingIgnored;

            // Each group row is mapped by hand, and its members are fetched with one further query
            // per group in LoadGroupMembers.
            DataTable dt = _dbHelper.ExecuteQuery(sql);

            foreach (DataRow row in dt.Rows)
            {
                // A date that does not parse falls back to the current time instead of failing the
                // load, so AnalyzedAt then shows the load time.
                var group = new DuplicateGroup
                {
                    GroupId = System.Convert.ToString(row[Tables.ColumnGroupId]),
                    GroupName = System.Convert.ToString(row[Tables.ColumnGroupName]),
                    Category = System.Convert.ToString(row[Tables.ColumnCategory]),
                    AverageSimilarity = System.Convert.ToDouble(row[Tables.ColumnAvgSimilarity]),
                    SuggestedPrimaryId = System.Convert.ToString(row[Tables.ColumnSuggestedPrimaryId]),
                    IsIgnored = System.Convert.ToInt32(row[Tables.ColumnIsIgnored]) == 1,
                    AnalyzedAt = System.DateTime.TryParse(System.Convert.ToString(row[Tables.ColumnAnalyzedAt]), out var analyzedAt) ? analyzedAt : System.DateTime.Now
                };

                // Parse tier enum
                if (System.Enum.TryParse<DuplicateClassificationTier>(System.Convert.ToString(row[Tables.ColumnTier]), out var tier))
                {
                    // Reached only when the stored name matches an enum member; otherwise Tier
                    // keeps whatever value DuplicateGroup gives it by default.
                    group.Tier = tier;
                }

                // Parse Factor Breakdown JSON
                string factorsJson = System.Convert.ToString(row[Tables.ColumnFactorsJson]);
                // An empty or null column keeps the property's default. A stored JSON null
                // deserializes to null and is replaced with an empty breakdown, so Factors is
                // never set to null here.
                if (!string.IsNullOrEmpty(factorsJson))
                {
                    group.Factors = JsonConvert.DeserializeObject<DuplicateFactorBreakdown>(factorsJson) ?? new DuplicateFactorBreakdown();
                }

                // Parse Reasons JSON
                string reasonsJson = System.Convert.ToString(row[Tables.ColumnReasonsJson]);
                // The three string lists follow the same pattern: an empty column keeps the
                // default, and a JSON null becomes an empty list.
                if (!string.IsNullOrEmpty(reasonsJson))
                {
                    group.SharedReasons = JsonConvert.DeserializeObject<List<string>>(reasonsJson) ?? new List<string>();
                }

                // Parse Differences JSON
                string diffJson = System.Convert.ToString(row[Tables.ColumnDifferencesJson]);
                if (!string.IsNullOrEmpty(diffJson))
                {
                    group.Differences = JsonConvert.DeserializeObject<List<string>>(diffJson) ?? new List<string>();
                }

                // Parse Primary Rationale JSON
                string rationaleJson = System.Convert.ToString(row[Tables.ColumnRationaleJson]);
                if (!string.IsNullOrEmpty(rationaleJson))
                {
                    group.PrimaryRationale = JsonConvert.DeserializeObject<List<string>>(rationaleJson) ?? new List<string>();
                }

                // Load members
                group.Members = LoadGroupMembers(group.GroupId);

                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// Load group members for a specific group.
        /// </summary>
        private List<DuplicateGroupMember> LoadGroupMembers(string groupId)
        {
            // Returns an empty list when the group has no member rows.
            var members = new List<DuplicateGroupMember>();

            string sql = Tables.SelectDuplicateGroupMembers;

            var param = new SQLiteParameter(Tables.ParamGroupId, groupId);

            // The member query returns family columns alongside the membership columns, so each
            // row yields a complete FamilyItem without a second lookup per family.
            DataTable dt = _dbHelper.ExecuteQuery(sql, param);

            foreach (DataRow row in dt.Rows)
            {
                // The integer conversions throw on DBNull, so the query must supply a value for
                // every count, size, score and flag column.
                var family = new FamilyItem
                {
                    FamilyId = System.Convert.ToString(row[Tables.ColumnFamilyId]),
                    LibraryId = System.Convert.ToString(row[Tables.ColumnLibraryId]),
                    LibraryName = System.Convert.ToString(row[Tables.ColumnLibraryName]),
                    FilePath = System.Convert.ToString(row[Tables.ColumnFilePath]),
                    FileName = System.Convert.ToString(row[Tables.ColumnFileName]),
                    FamilyName = System.Convert.ToString(row[Tables.ColumnFamilyName]),
                    Category = System.Convert.ToString(row[Tables.ColumnCategory]),
                    RevitVersion = System.Convert.ToString(row[Tables.ColumnRevitVersion]),
                    TypeCount = System.Convert.ToInt32(row[Tables.ColumnTypeCount]),
                    ParameterCount = System.Convert.ToInt32(row[Tables.ColumnParameterCount]),
                    FileSize = System.Convert.ToInt64(row[Tables.ColumnFileSize]),
                    FileHash = System.Convert.ToString(row[Tables.ColumnFileHash]),
                    ThumbnailPath = System.Convert.ToString(row[Tables.ColumnThumbnailPath]),
                    Status = System.Convert.ToString(row[Tables.ColumnStatus]),
                    HealthScore = System.Convert.ToInt32(row[Tables.ColumnHealthScore]),
                    IsFavorite = System.Convert.ToInt32(row[Tables.ColumnIsFavorite]) == 1,
                    UsageCount = System.Convert.ToInt32(row[Tables.ColumnUsageCount])
                };

                // IsSuggestedPrimary and ScoreWithPrimary are the values that SaveGroups wrote for
                // this member.
                var member = new DuplicateGroupMember
                {
                    Family = family,
                    IsSuggestedPrimary = System.Convert.ToInt32(row[Tables.ColumnIsPrimary]) == 1,
                    ScoreWithPrimary = System.Convert.ToDouble(row[Tables.ColumnMemberScoreWithPrimary])
                };

                // Parse member reasons
                string reasonsJson = System.Convert.ToString(row[Tables.ColumnMemberReasonsWithPrimaryJson]);
                // Empty columns keep the default list, and a JSON null becomes an empty list, as
                // for the group-level lists.
                if (!string.IsNullOrEmpty(reasonsJson))
                {
                    member.ReasonsWithPrimary = JsonConvert.DeserializeObject<List<string>>(reasonsJson) ?? new List<string>();
                }

                members.Add(member);
            }

            return members;
        }

        /// <summary>
        /// Mark a duplicate group as ignored or restore it.
        /// </summary>
        public void SetIgnored(string groupId, bool ignored)
        {
            // The flag update and the review-queue update below run as separate calls and do not
            // share a transaction.
            string sqlUpdate = Tables.UpdateGroupIgnored;
            _dbHelper.ExecuteNonQuery2(sqlUpdate,
                new SQLiteParameter(Tables.ParamIgnored, ignored ? 1 : 0),
                new SQLiteParameter(Tables.ParamGroupId, groupId));

            // Ignoring a group also resolves its review items. Restoring it runs
            // UpdateReviewQueueStatus for the group, which is the same statement RemoveFamilies
            // runs for each removed group.
            if (ignored)
            {
                _dbHelper.ExecuteNonQuery2(Tables.ResolveGroupReviewItems,
                    new SQLiteParameter(Tables.ParamGroupId, groupId));
            }
            else
            {
                _dbHelper.ExecuteNonQuery2(Tables.UpdateReviewQueueStatus,
                    new SQLiteParameter(Tables.ParamGroupId, groupId));
            }
        }

        /// <summary>
        /// Delete all non-ignored duplicate groups from DB.
        /// </summary>
        public void ClearGroups()
        {
            // Ignored groups survive this, matching the delete that SaveGroups performs at the
            // start of a save.
            _dbHelper.ExecuteNonQuery2(Tables.DeleteNonIgnoredDuplicateGroups);
        }

        /// <summary>
        /// Remove a single group by its ID.
        /// </summary>
        public void RemoveFamily(string familyId)
        {
            // The id is passed in the group-id list, so RemoveFamilies handles it exactly like one
            // group id.
            RemoveFamilies(new[] { familyId }, null);
        }

        /// <summary>
        /// Remove a single family from its group membership.
        /// </summary>
        public void RemoveGroupMembership(string familyId)
        {
            // The id goes in the family-id list, so only the review-queue family statement runs
            // for it.
            RemoveFamilies(null, new[] { familyId });
        }

        /// <summary>
        /// Process multiple groups and individual families in a single transaction.
        /// </summary>
        public void RemoveFamilies(IEnumerable<string> groupIds, IEnumerable<string> familyIds)
        {
            // There is no catch here. If a statement throws, the transaction is disposed without
            // Commit and SQLite rolls it back, so no partial removal is kept.
            using (var conn = _dbHelper.OpenConnection())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            {
                if (groupIds != null)
                {
                    using (var cmdGroup = new SQLiteCommand(Tables.RemoveGroupById, conn))
                    using (var cmdFg = new SQLiteCommand(Tables.UpdateFamilyGroupIgnored, conn))
                    using (var cmdRw = new SQLiteCommand(Tables.UpdateReviewQueueStatus, conn))
                    {
                        // Each command is built once and its parameter is rebound for each id,
                        // instead of creating a new command object per group.
                        cmdGroup.Parameters.Add(Tables.ParamGroupId, DbType.String);
                        cmdFg.Parameters.Add(Tables.ParamGroupId, DbType.String);
                        cmdRw.Parameters.Add(Tables.ParamGroupId, DbType.String);

                        // For each group, the group is removed, then the family-group ignore
                        // update runs, then the review-queue update. Null or empty ids are
                        // skipped, and a null list skips this whole block.
                        foreach (string gid in groupIds)
                        {
                            if (string.IsNullOrEmpty(gid)) continue;
                            cmdGroup.Parameters[Tables.ParamGroupId].Value = gid;
                            cmdGroup.ExecuteNonQuery();
                            cmdFg.Parameters[Tables.ParamGroupId].Value = gid;
                            cmdFg.ExecuteNonQuery();
                            cmdRw.Parameters[Tables.ParamGroupId].Value = gid;
                            cmdRw.ExecuteNonQuery();
                        }
                    }
                }

                if (familyIds != null)
                {
                    using (var cmdFamily = new SQLiteCommand(Tables.UpdateReviewQueueFamilyStatus, conn))
                    {
                        // Each family id is bound to the parameter named by Tables.ParamGroupId.
                        cmdFamily.Parameters.Add(Tables.ParamGroupId, DbType.String);
                        foreach (string fid in familyIds)
                        {
                            if (string.IsNullOrEmpty(fid)) continue;
                            cmdFamily.Parameters[Tables.ParamGroupId].Value = fid;
                            cmdFamily.ExecuteNonQuery();
                        }
                    }
                }

                tx.Commit();
            }
        }

        #endregion

        #region Fingerprint CRUD

        /// <summary>
        /// Save or update family fingerprint in DB.
        /// </summary>
        public void SaveFingerprint(FamilyFingerprint fp)
        {
            // A null fingerprint is ignored silently.
            if (fp == null) return;

            // UpsertFamilyFingerprint either inserts or updates the row. Null strings are stored
            // as empty strings, NormalizedName is bound under Tables.ParamGroupName, and both
            // dates use the same text format as the group rows.
            _dbHelper.ExecuteNonQuery2(Tables.UpsertFamilyFingerprint,
                new SQLiteParameter(Tables.ParamFamilyId, fp.FamilyId),
                new SQLiteParameter(Tables.ParamGroupName, fp.NormalizedName ?? ""),
                new SQLiteParameter(Tables.ParamCategory, fp.Category ?? ""),
                new SQLiteParameter(Tables.ParamStructuralHash, fp.StructuralHash ?? ""),
                new SQLiteParameter(Tables.ParamTypeNamesHash, fp.TypeNamesHash ?? ""),
                new SQLiteParameter(Tables.ParamParamNamesHash, fp.ParamNamesHash ?? ""),
                new SQLiteParameter(Tables.ParamTypeCount, fp.TypeCount),
                new SQLiteParameter(Tables.ParamParameterCount, fp.ParameterCount),
                new SQLiteParameter(Tables.ParamFileSize, fp.FileSize),
                new SQLiteParameter(Tables.ParamFileHash, fp.FileHash ?? ""),
                new SQLiteParameter(Tables.ParamLastModified, fp.LastModified.ToString(AppConstants.DatabaseDateFormat)),
                new SQLiteParameter(Tables.ParamUpdatedAt, fp.UpdatedAt.ToString(AppConstants.DatabaseDateFormat)));
        }

        /// <summary>
        /// Load all fingerprints from DB into dictionary keyed by FamilyId.
        /// </summary>
        public Dictionary<string, FamilyFingerprint> LoadFingerprints()
        {
            // Returns an empty dictionary when no rows exist.
            var result = new Dictionary<string, FamilyFingerprint>();

            DataTable dt = _dbHelper.ExecuteQuery(Tables.SelectAllFingerprints);

            foreach (DataRow row in dt.Rows)
            {
                // Unparseable dates fall back to the current time, which makes the fingerprint
                // look freshly updated.
                var fp = new FamilyFingerprint
                {
                    FamilyId = System.Convert.ToString(row[Tables.ColumnFamilyId]),
                    NormalizedName = System.Convert.ToString(row[Tables.ColumnNormalizedName]),
                    Category = System.Convert.ToString(row[Tables.ColumnCategory]),
                    StructuralHash = System.Convert.ToString(row[Tables.ColumnStructuralHash]),
                    TypeNamesHash = System.Convert.ToString(row[Tables.ColumnTypeNamesHash]),
                    ParamNamesHash = System.Convert.ToString(row[Tables.ColumnParamNamesHash]),
                    TypeCount = System.Convert.ToInt32(row[Tables.ColumnTypeCount]),
                    ParameterCount = System.Convert.ToInt32(row[Tables.ColumnParameterCount]),
                    FileSize = System.Convert.ToInt64(row[Tables.ColumnFileSize]),
                    FileHash = System.Convert.ToString(row[Tables.ColumnFileHash]),
                    LastModified = System.DateTime.TryParse(System.Convert.ToString(row[Tables.ColumnLastModified]), out var lm) ? lm : System.DateTime.Now,
                    UpdatedAt = System.DateTime.TryParse(System.Convert.ToString(row[Tables.ColumnUpdatedAt]), out var ua) ? ua : System.DateTime.Now
                };

                // Indexer assignment means a repeated FamilyId keeps the last row instead of
                // throwing, as Add would.
                result[fp.FamilyId] = fp;
            }

            return result;
        }

        #endregion
    }
}
