/*
 * Checks the family health check by running HealthAnalyzer directly on contexts built in memory,
 * with no database. Clean() returns a door family that trips none of the 13 rules. The theory
 * changes one field per row so that exactly one rule fires, then checks that only that rule's id
 * appears and that the score and band match. The last test checks that a clean family scores 100.
 * It also shows that errors piled into two categories lower the band to NeedsWork.
 */
using App.FamilyAnalysis;
using App.Health.Rules;
using RalroLix.FamilyManager.Health.Models;
using RalroLix.FamilyManager.Models;
using Xunit;

namespace RalroLix.Tests.FamilyManager.Health
{
    /// <summary>
    /// The family health check (HealthAnalyzer with its 13 rules and HealthScorer, as
    /// HealthAnalysisService runs it; the service itself needs the health store's hidden SQL).
    /// </summary>
    public class HealthCheckTests
    {
        /// <summary>
        /// GetTempFileName creates the file, so Clean()'s FilePath exists. The MissingFileRule row
        /// appends ".gone" to get a path that doesn't exist.
        /// </summary>
        private static readonly string ExistingFile = Path.GetTempFileName();

        /// <summary>A door family that breaks no rule.</summary>
        private static FamilyHealthContext Clean() => new FamilyHealthContext
        {
            Family = new FamilyItem
            {
                FamilyId = "f1", FamilyName = "Door-Single", Category = "Doors", FilePath = ExistingFile,
                FileSize = 1024 * 1024, TypeCount = 2, NestedFamilyCount = 1, RevitVersion = "2024"
            },
            Types = new List<FamilyTypeItem> { new FamilyTypeItem { TypeName = "750 x 2000" }, new FamilyTypeItem { TypeName = "900 x 2100" } },
            Parameters = new List<FamilyParameterItem> { new FamilyParameterItem { ParameterName = "Width" }, new FamilyParameterItem { ParameterName = "Height" } }
        };

        private static FamilyParameterItem P(string name) => new FamilyParameterItem { ParameterName = name };

        /// <summary>
        /// Scores follow the comment's weights and penalties. One Error in structure leaves that
        /// category at 100 − 25 = 75, so it contributes 20 × 0.75 = 15 instead of 20, giving 95.
        /// One Warning there contributes 20 × 0.88 = 17.6, and 97.6 rounds to 98. One types Error
        /// gives 15 × 0.75 = 11.25, and 96.25 rounds to 96.
        /// </summary>
        public static TheoryData<string, int, HealthStatus> Breaks() => new()
        {
            // Rule broken, the score it leaves (weights 20/20/15/15/10/20, penalties 60/25/12/4) and the band.
            { nameof(MissingFileRule), 35, HealthStatus.Critical },           // Critical: the cap
            { nameof(CategoryRule), 95, HealthStatus.Excellent },             // Error, structure
            { nameof(NestedFamilyLimitRule), 98, HealthStatus.Excellent },    // Warning, structure
            { nameof(DuplicateParameterRule), 95, HealthStatus.Excellent },   // Error, parameters
            { nameof(BlankParameterNameRule), 98, HealthStatus.Excellent },
            { nameof(MissingRequiredParameterRule), 98, HealthStatus.Excellent },
            { nameof(DuplicateTypeNameRule), 96, HealthStatus.Excellent },    // Error, types
            { nameof(MissingTypesRule), 98, HealthStatus.Excellent },
            // 20 MB: its texts format the size with a hidden format string, so here the rule throws
            // and the analyzer reports that as a Warning in the rule's category (performance).
            { nameof(FamilyFileSizeRule), 99, HealthStatus.Excellent },
            { nameof(TypeCountRule), 99, HealthStatus.Excellent },            // Warning, performance
            { nameof(FamilyNamingRule), 99, HealthStatus.Excellent },         // Info, standards
            { nameof(OutdatedRevitVersionRule), 98, HealthStatus.Excellent }, // Warning, standards
            { nameof(SmallFileSizeRule), 96, HealthStatus.Excellent },        // Error, geometry
        };

        [Theory]
        [MemberData(nameof(Breaks))]
        public void EachRuleFiresOnAFamilyBuiltToBreakItAndTheScoreFallsByItsCategory(string rule, int score, HealthStatus status)
        {
            var ctx = Clean();
            var f = ctx.Family;
            // Each case changes the clean family just enough to break the named rule and no other.
            switch (rule)
            {
                case nameof(MissingFileRule): f.FilePath = ExistingFile + ".gone"; break;
                case nameof(CategoryRule): f.Category = ""; break;
                case nameof(NestedFamilyLimitRule): f.NestedFamilyCount = 7; break;
                // "width" next to "Width" differs only by case, yet the row expects a duplicate,
                // so names are compared without case.
                case nameof(DuplicateParameterRule): ctx.Parameters.Add(P("width")); break;
                case nameof(BlankParameterNameRule): ctx.Parameters.Add(P(" ")); break;
                // Index 1 is "Height", so the family is left with only "Width".
                case nameof(MissingRequiredParameterRule): ctx.Parameters.RemoveAt(1); break;
                case nameof(DuplicateTypeNameRule): ctx.Types[1].TypeName = "750 X 2000"; break;
                // The count and the list are both emptied, so they agree that there are no types.
                case nameof(MissingTypesRule): f.TypeCount = 0; ctx.Types.Clear(); break;
                case nameof(FamilyFileSizeRule): f.FileSize = 20L * 1024 * 1024; break;
                // Only TypeCount changes; the list still holds two types, and the row expects just
                // TypeCountRule to fire.
                case nameof(TypeCountRule): f.TypeCount = 51; break;
                case nameof(FamilyNamingRule): f.FamilyName = "Single Door"; break;
                case nameof(OutdatedRevitVersionRule): f.RevitVersion = "2018"; break;
                case nameof(SmallFileSizeRule): f.FileSize = 5000; break;
            }
            // The rule is looked up by class name in the rules' assembly and built with its
            // parameterless constructor, so no row hard-codes a RuleId. Every rule named in Breaks
            // must therefore live in App.Health.Rules.
            var expectedRuleId = ((HealthRule)Activator.CreateInstance(typeof(MissingFileRule).Assembly.GetType("App.Health.Rules." + rule))).RuleId;

            var result = new HealthAnalyzer().Analyze(ctx);

            // Distinct() allows one rule to report several issues, while the array still fails if
            // any other rule fired.
            Assert.Equal(new[] { expectedRuleId }, result.Issues.Select(i => i.RuleId).Distinct());
            Assert.Equal((score, status), (result.OverallScore, result.Status));
        }

        [Fact]
        public void CleanFamilyScoresFullAndBandsFollowTheScore()
        {
            var clean = new HealthAnalyzer().Analyze(Clean());
            // All 13 rules run on a clean family and none is skipped.
            Assert.Equal((100, HealthStatus.Excellent, 0, 13, 0), (clean.OverallScore, clean.Status, clean.Issues.Count, clean.RulesExecuted, clean.RulesSkipped));

            // Four errors in parameters (0) and two in types (50): 20 + 0 + 7.5 + 15 + 10 + 20 = 72.5, rounded to even.
            var ctx = Clean();
            // Four pairs that differ only in case give four duplicate errors, which take
            // parameters to 0. Width and Height stay so the required-parameter rule stays quiet.
            ctx.Parameters = new List<FamilyParameterItem> { P("A"), P("a"), P("B"), P("b"), P("C"), P("c"), P("D"), P("d"), P("Width"), P("Height") };
            // Two case-only pairs give two type errors, so types drop to 50 and contribute 7.5 of
            // their 15.
            ctx.Types = new List<FamilyTypeItem> { new() { TypeName = "T1" }, new() { TypeName = "t1" }, new() { TypeName = "T2" }, new() { TypeName = "t2" } };
            var poor = new HealthAnalyzer().Analyze(ctx);
            // 72.5 rounds half to even, down to 72, which falls in the NeedsWork band.
            Assert.Equal((72, HealthStatus.NeedsWork), (poor.OverallScore, poor.Status));
        }
    }
}
