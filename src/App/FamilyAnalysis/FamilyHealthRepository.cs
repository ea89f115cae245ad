/*
 * Persists a family health result and reads it back through a SqliteDatabase, taking every SQL
 * text and parameter name from Ids methods. SaveResult writes the current score row, a history
 * snapshot and the issue rows inside one transaction, storing category scores and factor lists as
 * JSON. LoadResult reverses this and calls LoadIssues for the issue rows. CountByStatus tallies
 * stored results per HealthStatus. LoadStandardsProfile and SaveStandardsProfile keep a threshold
 * profile as a JSON blob, and loading with no active row saves and returns a fresh default
 * profile.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Newtonsoft.Json;
using RalroLix.FamilyManager.Health.Models;
using Ids = Resources2.Messages;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// 体检结果存储 (SQLite)
    /// 职责: 保存/读取体检结果 · 阈值配置
    /// </summary>
    public class FamilyHealthRepository
    {
        /// <summary>
        /// The repository keeps no connection of its own; SaveResult opens and disposes one per
        /// call, and the other methods go through ExecuteQuery or ExecuteNonQuery2.
        /// </summary>
        private readonly SqliteDatabase _database;

        public FamilyHealthRepository() : this(null) { }

        /// <summary>
        /// A null database falls back to a new default SqliteDatabase, which is also what the
        /// parameterless constructor gets.
        /// </summary>
        public FamilyHealthRepository(SqliteDatabase database)
        {
            _database = database ?? new SqliteDatabase();
        }

        /// <summary>
        /// 保存体检结果（覆盖旧结果 + 历史记录）
        /// </summary>
        public void SaveResult(FamilyHealthResult result)
        {
            // A null result or one with no FamilyId is ignored silently, with nothing written and
            // no exception, because every row below is keyed by FamilyId.
            if (result == null || string.IsNullOrEmpty(result.FamilyId)) return;

            // The commands are not given tx explicitly; they join it because a SQLite transaction
            // covers the whole connection, so all four steps commit or roll back as one unit.
            using (var conn = _database.OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                try
                {
                    // 1. 覆盖当前总分
                    using (var cmd = new SQLiteCommand(Ids.Health_Store_SaveCurrent(), conn))
                    {
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Id(), result.FamilyId);
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Score(), result.OverallScore);
                        // Status is stored by enum name, which LoadResult and CountByStatus parse
                        // back with Enum.TryParse.
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Status(), result.Status.ToString());
                        // The three collections go in as JSON text; LoadResult deserializes them
                        // into HealthCategoryScores and List<string>.
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Categories(), JsonConvert.SerializeObject(result.CategoryScores));
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Positives(), JsonConvert.SerializeObject(result.PositiveFactors));
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Deductions(), JsonConvert.SerializeObject(result.DeductionReasons));
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Executed(), result.RulesExecuted);
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Skipped(), result.RulesSkipped);
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Version(), result.AnalysisVersion);
                        // AnalyzedAt is written with the Aux_SqliteDateFormat pattern and read
                        // back by DateTime.TryParse, so the format must stay parseable or loads
                        // fall back to DateTime.Now.
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Analyzed(), result.AnalyzedAt.ToString(Ids.Aux_SqliteDateFormat()));
                        cmd.ExecuteNonQuery();
                    }

                    // 2. 记录历史快照
                    using (var cmd = new SQLiteCommand(Ids.Health_Store_SaveHistory(), conn))
                    {
                        // The history snapshot receives only the score and the family id.
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Score(), result.OverallScore);
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Id(), result.FamilyId);
                        cmd.ExecuteNonQuery();
                    }

                    // 3. 清理旧问题
                    using (var cmd = new SQLiteCommand(Ids.Health_Store_ClearIssues(), conn))
                    {
                        // Bound only to FamilyId, so it acts on the family's issues as a whole
                        // rather than on individual issue ids.
                        cmd.Parameters.AddWithValue(Ids.Health_Store_Id(), result.FamilyId);
                        cmd.ExecuteNonQuery();
                    }

                    // 4. 保存问题列表
                    foreach (var issue in result.Issues)
                    {
                        // One command per issue; a null Issues list throws at the foreach, which
                        // rolls back the whole save.
                        using (var cmd = new SQLiteCommand(Ids.Health_Store_SaveIssue(), conn))
                        {
                            // A missing IssueId gets a fresh GUID for the row only; the generated
                            // id is not written back to the issue object.
                            cmd.Parameters.AddWithValue(Ids.Health_Store_IssueId(), issue.IssueId ?? Guid.NewGuid().ToString(Ids.Aux_GuidFormat()));
                            cmd.Parameters.AddWithValue(Ids.Health_Store_Id(), result.FamilyId);
                            // Null text fields are stored as empty strings, so LoadIssues returns
                            // "" rather than null for them.
                            cmd.Parameters.AddWithValue(Ids.Health_Store_RuleId(), issue.RuleId ?? "");
                            cmd.Parameters.AddWithValue(Ids.Health_Store_Severity(), issue.Severity.ToString());
                            cmd.Parameters.AddWithValue(Ids.Health_Store_Category(), issue.Category.ToString());
                            cmd.Parameters.AddWithValue(Ids.Health_Store_IssueTitle(), issue.Title ?? "");
                            cmd.Parameters.AddWithValue(Ids.Health_Store_IssueDesc(), issue.Description ?? "");
                            cmd.Parameters.AddWithValue(Ids.Health_Store_IssueRecommend(), issue.Recommendation ?? "");
                            cmd.Parameters.AddWithValue(Ids.Health_Store_IssueObject(), issue.AffectedObject ?? "");
                            cmd.Parameters.AddWithValue(Ids.Health_Store_IssueName(), issue.AffectedName ?? "");
                            cmd.Parameters.AddWithValue(Ids.Health_Store_IssueEvidence(), issue.Evidence ?? "");
                            // CanAutoFix is stored as 1 or 0; LoadIssues treats only 1 as true.
                            cmd.Parameters.AddWithValue(Ids.Health_Store_IssueAutoFix(), issue.CanAutoFix ? 1 : 0);
                            cmd.Parameters.AddWithValue(Ids.Health_Store_IssueFixId(), issue.FixActionId ?? "");
                            cmd.Parameters.AddWithValue(Ids.Health_Store_IssueTime(), issue.Timestamp.ToString(Ids.Aux_SqliteDateFormat()));
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Commit happens only after every issue insert succeeds; with 3 issues and a
                    // failure on the second, nothing from steps 1 to 4 is kept.
                    tx.Commit();
                }
                catch (Exception)
                {
                    // Rollback and then rethrow, so the caller sees the original exception and the
                    // database keeps its previous state.
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// 读取体检结果
        /// </summary>
        public FamilyHealthResult LoadResult(string familyId)
        {
            // Null or empty ids return null without querying, the same result as an id with no
            // stored row.
            if (string.IsNullOrEmpty(familyId)) return null;

            string sql = Ids.Health_Store_QueryCurrentResult();
            var dt = _database.ExecuteQuery(sql, new[] { new SQLiteParameter(Ids.Health_Store_Id(), familyId) });
            if (dt.Rows.Count == 0) return null;

            // Only the first row is used if the query returns more than one.
            var row = dt.Rows[0];
            // The integer columns use Convert.ToInt32, which throws on a DBNull value, while an
            // unparseable analyzed date silently becomes the current time.
            var result = new FamilyHealthResult
            {
                FamilyId        = familyId,
                OverallScore    = Convert.ToInt32(row[Ids.Health_Store_ColScore()]),
                RulesExecuted   = Convert.ToInt32(row["rules_executed"]),
                RulesSkipped    = Convert.ToInt32(row["rules_skipped"]),
                AnalysisVersion = Convert.ToInt32(row["analysis_version"]),
                AnalyzedAt      = DateTime.TryParse(Convert.ToString(row[Ids.Health_Store_ColAnalyzed()]), out var dt2) ? dt2 : DateTime.Now
            };

            // An unrecognised status string leaves Status at the model's default instead of
            // failing.
            if (Enum.TryParse<HealthStatus>(Convert.ToString(row[Ids.Health_Store_ColStatus()]), out HealthStatus statusParsed))
                result.Status = statusParsed;

            // Convert.ToString turns DBNull into an empty string, so null and empty JSON columns
            // both keep the model's default; JSON text of null yields a new empty instance
            // instead.
            string catJson = Convert.ToString(row[Ids.Health_Store_ColCategories()]);
            if (!string.IsNullOrEmpty(catJson))
                result.CategoryScores = JsonConvert.DeserializeObject<HealthCategoryScores>(catJson) ?? new HealthCategoryScores();

            string posJson = Convert.ToString(row[Ids.Health_Store_ColPositives()]);
            if (!string.IsNullOrEmpty(posJson))
                result.PositiveFactors = JsonConvert.DeserializeObject<List<string>>(posJson) ?? new List<string>();

            string deductJson = Convert.ToString(row[Ids.Health_Store_ColDeductions()]);
            if (!string.IsNullOrEmpty(deductJson))
                result.DeductionReasons = JsonConvert.DeserializeObject<List<string>>(deductJson) ?? new List<string>();

            // Issues come from a separate query via LoadIssues, so they are whatever is stored for
            // the family at that moment.
            result.Issues = LoadIssues(familyId);

            return result;
        }

        /// <summary>
        /// 读取族的问题列表
        /// </summary>
        public List<FamilyHealthIssue> LoadIssues(string familyId)
        {
            // Always returns a list, empty when the family has no issue rows; unlike LoadResult, a
            // null or empty familyId is passed to the query as is.
            var issues = new List<FamilyHealthIssue>();

            string sql = Ids.Health_Store_QueryIssues();
            var dt = _database.ExecuteQuery(sql, new[] { new SQLiteParameter(Ids.Health_Store_Id(), familyId) });

            foreach (DataRow row in dt.Rows)
            {
                var issue = new FamilyHealthIssue
                {
                    IssueId         = Convert.ToString(row[Ids.Health_Store_ColIssueId()]),
                    RuleId          = Convert.ToString(row["rule_id"]),
                    Title           = Convert.ToString(row["issue_title"]),
                    Description     = Convert.ToString(row["issue_desc"]),
                    Recommendation  = Convert.ToString(row["recommendation"]),
                    AffectedObject  = Convert.ToString(row["affected_object"]),
                    AffectedName    = Convert.ToString(row["affected_name"]),
                    Evidence        = Convert.ToString(row["evidence"]),
                    CanAutoFix      = Convert.ToInt32(row["can_auto_fix"]) == 1,
                    FixActionId     = Convert.ToString(row["fix_action_id"]),
                    Timestamp       = DateTime.TryParse(Convert.ToString(row[Ids.Health_Store_Date()]), out var dt3) ? dt3 : DateTime.Now
                };

                // Severity and Category fall back to their enum defaults when the stored name no
                // longer parses.
                if (Enum.TryParse<IssueSeverity>(Convert.ToString(row["severity"]), out IssueSeverity severityParsed))
                    issue.Severity = severityParsed;
                if (Enum.TryParse<IssueCategory>(Convert.ToString(row[Ids.Health_Store_ColCategory()]), out IssueCategory categoryParsed))
                    issue.Category = categoryParsed;

                issues.Add(issue);
            }

            return issues;
        }

        /// <summary>
        /// 按健康状态统计族数量
        /// </summary>
        public Dictionary<HealthStatus, int> CountByStatus()
        {
            // Seeded with zero for all five statuses so callers can index any status without
            // checking; for example, rows (Healthy, 3) and (HighRisk, 1) give Healthy 3, HighRisk
            // 1 and 0 for the other three.
            var counts = new Dictionary<HealthStatus, int>
            {
                { HealthStatus.Healthy, 0 },
                { HealthStatus.Suspicious, 0 },
                { HealthStatus.NeedReview, 0 },
                { HealthStatus.HighRisk, 0 },
                { HealthStatus.Invalid, 0 }
            };

            string sql = Ids.Health_Store_QueryStatsByStatus();
            var dt = _database.ExecuteQuery(sql, Array.Empty<SQLiteParameter>());

            foreach (DataRow row in dt.Rows)
            {
                // Rows whose status does not parse are dropped, and a repeated status overwrites
                // its count rather than adding to it.
                if (Enum.TryParse<HealthStatus>(Convert.ToString(row[Ids.Health_Store_ColStatus()]), out HealthStatus hs))
                    counts[hs] = Convert.ToInt32(row["cnt"]);
            }

            return counts;
        }

        // ==================== 标准化配置 ====================

        /// <summary>
        /// 加载当前激活的阈值配置
        /// </summary>
        public HealthStandardsProfile LoadStandardsProfile()
        {
            string sql = Ids.Health_Store_LoadActive();
            var dt = _database.ExecuteQuery(sql, Array.Empty<SQLiteParameter>());
            // Only the ruleset_json column is read; the whole profile, including id, name and
            // IsActive, is restored from that JSON.
            if (dt.Rows.Count > 0)
            {
                // JSON text of null returns a new profile but, unlike the no-row path, does not
                // save it.
                return JsonConvert.DeserializeObject<HealthStandardsProfile>(Convert.ToString(dt.Rows[0]["ruleset_json"])) ?? new HealthStandardsProfile();
            }

            // 写入默认并返回
            var defaultProfile = new HealthStandardsProfile();
            // The default is persisted before it is returned, so the caller gets the same profile
            // that was written.
            SaveStandardsProfile(defaultProfile);
            return defaultProfile;
        }

        /// <summary>
        /// 保存/更新阈值配置
        /// </summary>
        public void SaveStandardsProfile(HealthStandardsProfile profile)
        {
            // A null profile is ignored without writing anything.
            if (profile == null) return;

            string sql = Ids.Health_Store_SaveProfile();
            // Id, name and active flag go into their own parameters, while the full profile is
            // also serialized as JSON, which is the only part LoadStandardsProfile reads back.
            _database.ExecuteNonQuery2(sql, new[]
            {
                new SQLiteParameter(Ids.Health_Store_IssueId(), profile.ProfileId),
                new SQLiteParameter(Ids.Health_Store_IssueName(), profile.ProfileName),
                new SQLiteParameter(Ids.Health_Store_IsActive(), profile.IsActive ? 1 : 0),
                new SQLiteParameter(Ids.Health_Store_RuleJson(), JsonConvert.SerializeObject(profile))
            });
        }
    }
}
