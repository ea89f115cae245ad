/*
 * Writes audit data to a local SQLite database through connections from
 * SqliteDatabase.OpenConnection: a session row with its family result rows, ignored findings, and
 * a table that maps project family names to library family names. Every method opens and disposes
 * its own connection, so calls do not depend on one another. The only link between them is that
 * rows written by AppendLogEntry are read back by LoadKeyValues and deleted by RemoveByKey. All
 * values go in as command parameters. Timestamps are stored as local-time text in "yyyy-MM-dd
 * HH:mm:ss" form, and enums and flags are stored as their names and as 1 or 0.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using RalroLix.FamilyManager.ProjectAudit.Models;

namespace App.FamilyAnalysis
{
    public class AuditRepository
    {
        /// <summary>
        /// Never null after construction, because either constructor falls back to a default
        /// SqliteDatabase.
        /// </summary>
        private readonly SqliteDatabase _dbService;

        /// <summary>
        /// Passes null on to the other constructor, which then creates its own SqliteDatabase.
        /// </summary>
        public AuditRepository() : this(null)
        {
        }

        public AuditRepository(SqliteDatabase dbService)
        {
            _dbService = dbService ?? new SqliteDatabase();
        }

        /// <summary>
        /// Inserts the session row and then one row per family result in one transaction, so either
        /// all of them commit or none do. If any insert throws, the catch rolls back and passes the
        /// exception on to the caller.
        /// </summary>
        public void SaveAuditResult(ProjectAuditResult sessionResult)
        {
            // A null session writes nothing and opens no connection.
            if (sessionResult == null) return;

            using (var conn = _dbService.OpenConnection())
            {
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        string sessionQuery = @"
                            INSERT INTO ProjectSessions (
                                SessionId, ProjectTitle, ProjectPath, ModelGuid, RevitVersion, AuditedAt,
                                TotalLoaded, TotalUsed, TotalUnused, MatchedCount, NotInLibraryCount, OutdatedCount,
                                DuplicateCount, HealthIssuesCount, DeprecatedCount, LibraryCoveragePct,
                                ProjectScore, AuditDuration
                            ) VALUES (
                                @SessionId, @ProjectTitle, @ProjectPath, @ModelGuid, @RevitVersion, @AuditedAt,
                                @TotalLoaded, @TotalUsed, @TotalUnused, @MatchedCount, @NotInLibraryCount, @OutdatedCount,
                                @DuplicateCount, @HealthIssuesCount, @DeprecatedCount, @LibraryCoveragePct,
                                @ProjectScore, @AuditDuration
                            );";

                        using (var cmdSession = new SQLiteCommand(sessionQuery, conn))
                        {
                            cmdSession.Parameters.AddWithValue("@SessionId", sessionResult.SessionId);
                            // With a null ProjectIdentity the stored values match the defaults a
                            // fresh ProjectDocumentIdentity would give.
                            cmdSession.Parameters.AddWithValue("@ProjectTitle", sessionResult.ProjectIdentity?.Title ?? "Untitled Project");
                            cmdSession.Parameters.AddWithValue("@ProjectPath", sessionResult.ProjectIdentity?.Path ?? "");
                            cmdSession.Parameters.AddWithValue("@ModelGuid", sessionResult.ProjectIdentity?.ModelGuid ?? "");
                            cmdSession.Parameters.AddWithValue("@RevitVersion", sessionResult.ProjectIdentity?.RevitVersion ?? "");
                            // This fixed year-first format makes the stored text sort in time
                            // order.
                            cmdSession.Parameters.AddWithValue("@AuditedAt", sessionResult.AuditedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                            // With a null Summary every count and the coverage are stored as 0,
                            // but ProjectScore is stored as 100.
                            cmdSession.Parameters.AddWithValue("@TotalLoaded", sessionResult.Summary?.TotalLoaded ?? 0);
                            cmdSession.Parameters.AddWithValue("@TotalUsed", sessionResult.Summary?.TotalUsed ?? 0);
                            cmdSession.Parameters.AddWithValue("@TotalUnused", sessionResult.Summary?.TotalUnused ?? 0);
                            cmdSession.Parameters.AddWithValue("@MatchedCount", sessionResult.Summary?.MatchedCount ?? 0);
                            cmdSession.Parameters.AddWithValue("@NotInLibraryCount", sessionResult.Summary?.NotInLibraryCount ?? 0);
                            cmdSession.Parameters.AddWithValue("@OutdatedCount", sessionResult.Summary?.OutdatedCount ?? 0);
                            cmdSession.Parameters.AddWithValue("@DuplicateCount", sessionResult.Summary?.DuplicateCount ?? 0);
                            cmdSession.Parameters.AddWithValue("@HealthIssuesCount", sessionResult.Summary?.HealthIssuesCount ?? 0);
                            cmdSession.Parameters.AddWithValue("@DeprecatedCount", sessionResult.Summary?.DeprecatedCount ?? 0);
                            cmdSession.Parameters.AddWithValue("@LibraryCoveragePct", sessionResult.Summary?.LibraryCoveragePct ?? 0.0);
                            cmdSession.Parameters.AddWithValue("@ProjectScore", sessionResult.Summary?.ProjectScore ?? 100);
                            // Casting to long drops the fraction, so a 2.7049-second audit is
                            // stored as 2704.
                            cmdSession.Parameters.AddWithValue("@AuditDuration", (long)sessionResult.Duration.TotalMilliseconds);
                            cmdSession.ExecuteNonQuery();
                        }

                        // A null FamilyResults list still commits the session row on its own.
                        if (sessionResult.FamilyResults != null)
                        {
                            string resultQuery = @"
                                INSERT INTO ProjectFamilyResults (
                                    ResultId, SessionId, FamilyId, FamilyName, Category, UsageStatus, PlacedInstances,
                                    LibraryMatchStatus, MatchedLibraryFamilyId, MatchConfidence, HealthScore, HealthStatus,
                                    VersionStatus, DuplicateStatus, DuplicateGroupId, StandardsStatus, IsIgnored
                                ) VALUES (
                                    @ResultId, @SessionId, @FamilyId, @FamilyName, @Category, @UsageStatus, @PlacedInstances,
                                    @LibraryMatchStatus, @MatchedLibraryFamilyId, @MatchConfidence, @HealthScore, @HealthStatus,
                                    @VersionStatus, @DuplicateStatus, @DuplicateGroupId, @StandardsStatus, @IsIgnored
                                );";

                            // A new command is built for each row from the same SQL. Each row
                            // takes its SessionId from the session, so the result object's own
                            // SessionId value is not used here.
                            foreach (var result in sessionResult.FamilyResults)
                            {
                                using (var cmdResult = new SQLiteCommand(resultQuery, conn))
                                {
                                    cmdResult.Parameters.AddWithValue("@ResultId", result.ResultId);
                                    cmdResult.Parameters.AddWithValue("@SessionId", sessionResult.SessionId);
                                    cmdResult.Parameters.AddWithValue("@FamilyId", result.FamilyId ?? "");
                                    cmdResult.Parameters.AddWithValue("@FamilyName", result.FamilyName ?? "");
                                    // Null text falls back to the same defaults the model uses, so
                                    // these columns get text rather than NULL.
                                    cmdResult.Parameters.AddWithValue("@Category", result.Category ?? "Generic Models");
                                    cmdResult.Parameters.AddWithValue("@UsageStatus", result.UsageStatus.ToString());
                                    cmdResult.Parameters.AddWithValue("@PlacedInstances", result.PlacedInstances);
                                    cmdResult.Parameters.AddWithValue("@LibraryMatchStatus", result.LibraryMatchStatus.ToString());
                                    // The cast to object lets ?? pick between a string and
                                    // DBNull.Value, so a missing match is stored as NULL rather
                                    // than as an empty string.
                                    cmdResult.Parameters.AddWithValue("@MatchedLibraryFamilyId", (object)result.MatchedLibraryFamilyId ?? DBNull.Value);
                                    cmdResult.Parameters.AddWithValue("@MatchConfidence", result.MatchConfidence);
                                    cmdResult.Parameters.AddWithValue("@HealthScore", result.HealthScore);
                                    cmdResult.Parameters.AddWithValue("@HealthStatus", result.HealthStatus.ToString());
                                    cmdResult.Parameters.AddWithValue("@VersionStatus", result.VersionStatus.ToString());
                                    cmdResult.Parameters.AddWithValue("@DuplicateStatus", result.DuplicateStatus.ToString());
                                    cmdResult.Parameters.AddWithValue("@DuplicateGroupId", (object)result.DuplicateGroupId ?? DBNull.Value);
                                    cmdResult.Parameters.AddWithValue("@StandardsStatus", result.StandardsStatus ?? "Passed");
                                    // The flag is stored as an integer, 1 or 0.
                                    cmdResult.Parameters.AddWithValue("@IsIgnored", result.IsIgnored ? 1 : 0);
                                    cmdResult.ExecuteNonQuery();
                                }
                            }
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
        }

        /// <summary>
        /// A single insert with no transaction; a null finding does nothing. Null text fields
        /// become empty strings, and the time is stored in the same text format as sessions.
        /// </summary>
        public void SaveIgnoredFinding(ProjectAuditIgnoredFinding ignored)
        {
            if (ignored == null) return;

            using (var conn = _dbService.OpenConnection())
            {
                string query = @"
                    INSERT INTO IgnoredFindings (
                        IgnoredId, ProjectPath, FamilyName, RuleId, Reason, IgnoredAt
                    ) VALUES (
                        @IgnoredId, @ProjectPath, @FamilyName, @RuleId, @Reason, @IgnoredAt
                    );";

                using (var cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@IgnoredId", ignored.IgnoredId);
                    cmd.Parameters.AddWithValue("@ProjectPath", ignored.ProjectPath ?? "");
                    cmd.Parameters.AddWithValue("@FamilyName", ignored.FamilyName ?? "");
                    cmd.Parameters.AddWithValue("@RuleId", ignored.RuleId ?? "");
                    cmd.Parameters.AddWithValue("@Reason", ignored.Reason ?? "");
                    cmd.Parameters.AddWithValue("@IgnoredAt", ignored.IgnoredAt.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Records that a project family name corresponds to a library family name, with both
        /// trimmed.
        /// </summary>
        public void AppendLogEntry(string projectFamilyName, string libraryFamilyName)
        {
            // Null or empty names are skipped, but a name of only spaces passes and is stored as
            // an empty string after Trim.
            if (string.IsNullOrEmpty(projectFamilyName) || string.IsNullOrEmpty(libraryFamilyName)) return;

            using (var conn = _dbService.OpenConnection())
            {
                string query = @"
                    INSERT OR REPLACE INTO ProjectCompanionAliases (
                        AliasId, ProjectFamilyName, LibraryFamilyName, CreatedAt
                    ) VALUES (
                        @AliasId, @ProjectFamilyName, @LibraryFamilyName, @CreatedAt
                    );";

                // Each call gets a new AliasId, so the REPLACE branch can only fire through some
                // other unique constraint on the table. Without one, repeated calls for the same
                // name add more rows.
                using (var cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@AliasId", Guid.NewGuid().ToString("N"));
                    cmd.Parameters.AddWithValue("@ProjectFamilyName", projectFamilyName.Trim());
                    cmd.Parameters.AddWithValue("@LibraryFamilyName", libraryFamilyName.Trim());
                    cmd.Parameters.AddWithValue("@CreatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds a case-insensitive map from project name to library name. When several rows share
        /// a name, including names that differ only in case, the row read last wins. GetString
        /// throws if either column holds NULL.
        /// </summary>
        public Dictionary<string, string> LoadKeyValues()
        {
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var conn = _dbService.OpenConnection())
            {
                string query = "SELECT ProjectFamilyName, LibraryFamilyName FROM ProjectCompanionAliases;";
                using (var cmd = new SQLiteCommand(query, conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string projName = reader.GetString(0);
                            string libName = reader.GetString(1);
                            aliases[projName] = libName;
                        }
                    }
                }
            }
            return aliases;
        }

        /// <summary>
        /// Deletes every alias row with the trimmed name. The SQL equality uses the column's
        /// collation, which in SQLite is case-sensitive by default, unlike the case-insensitive map
        /// in LoadKeyValues.
        /// </summary>
        public void RemoveByKey(string projectFamilyName)
        {
            if (string.IsNullOrEmpty(projectFamilyName)) return;

            using (var conn = _dbService.OpenConnection())
            {
                string query = "DELETE FROM ProjectCompanionAliases WHERE ProjectFamilyName = @ProjectFamilyName;";
                using (var cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@ProjectFamilyName", projectFamilyName.Trim());
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
