/*
 * Stores three gate families through DuplicateCatalogue, with hand-built types, parameters and
 * nested counts. It then compares a changed pair and an identical pair with
 * FamilyComparisonService. The first comparison checks the status of each type, parameter,
 * material and nested entry, the added, removed, changed and major counters, and the weighted
 * score and tier. The second shows that the same hash and content score 100.
 */
using Comparison;
using DimensionTools;
using RalroLix.FamilyManager.Models;
using Resources2;
using Xunit;

namespace RalroLix.Tests.FamilyManager.Duplicates
{
    [Collection(FamilyDatabaseCollection.Name)]
    public class CompareTests
    {
        private readonly FamilyDatabase _db;
        public CompareTests(FamilyDatabase db) { _db = db; }

        /// <summary>
        /// This is shorthand for one family parameter with a name, type and value.
        /// </summary>
        private static FamilyParameterItem P(string name, string type, string value) => new FamilyParameterItem { ParameterName = name, ParameterType = type, Value = value };

        [Fact]
        public void CompareListsTypeParameterMaterialAndNestedDifferencesAndScoresThem()
        {
            var c = new DuplicateCatalogue(_db);
            // The compare takes as material parameters those whose name or type holds a hidden keyword.
            string material = Messages.ClassF_FamilyCompareServiceV2_RetMsg_756();
            // Family A has two types and four parameters, nested count 1, hash "ha".
            var a = c.Add("Gate.rfa", "Gate", "Doors", "ha", 100000, nested: 1, types: new[] { ("600", "600"), ("900", "900") },
                parameters: new List<FamilyParameterItem> { P("Width", "Length", "600"), P("Height", "Length", "2100"), P("Handle", "Text", "Lever"), P("Frame", material, "Oak") });
            // Against A, B changes type 900's Width, adds type 1200, turns Height from Length into
            // Number with the same value, drops Handle, adds Depth, changes Frame's material and
            // raises the nested count.
            var b = c.Add("Gate_v2.rfa", "Gate_v2", "Doors", "hb", 90000, nested: 2, types: new[] { ("600", "600"), ("900", "1000"), ("1200", "1200") },
                parameters: new List<FamilyParameterItem> { P("Width", "Length", "600"), P("Height", "Number", "2100"), P("Depth", "Length", "50"), P("Frame", material, "Walnut") });
            // This copy differs from A only in its file name, so its hash and content match A.
            var aCopy = c.Add("Gate copy.rfa", "Gate", "Doors", "ha", 100000, nested: 1, types: new[] { ("600", "600"), ("900", "900") },
                parameters: new List<FamilyParameterItem> { P("Width", "Length", "600"), P("Height", "Length", "2100"), P("Handle", "Text", "Lever"), P("Frame", material, "Oak") });
            var service = new FamilyComparisonService(c.Repo, null);

            var r = service.Compare(a, b);

            var types = r.TypeDiffs.ToDictionary(t => t.TypeName, t => t.Status);
            Assert.Equal(DiffStatus.Same, types["600"]);
            Assert.Equal(DiffStatus.Modified, types["900"]); // its own Width: 900 against 1000
            Assert.Equal(DiffStatus.OnlyInB, types["1200"]);
            var parameters = r.ParameterDiffs.ToDictionary(p => p.ParameterName, p => p.Status);
            Assert.Equal(DiffStatus.OnlyInB, parameters["Depth"]);
            Assert.Equal(DiffStatus.OnlyInA, parameters["Handle"]);
            // Height is Modified even though its value is unchanged, because its parameter type
            // differs.
            Assert.Equal(DiffStatus.Modified, parameters["Height"]);
            Assert.Equal(DiffStatus.Same, parameters["Width"]);
            var frame = Assert.Single(r.MaterialDiffs);
            Assert.Equal((DiffStatus.Modified, "Oak", "Walnut"), (frame.Status, frame.ValueA, frame.ValueB));
            Assert.Equal(DiffStatus.OnlyInB, Assert.Single(r.NestedDiffs).Status);
            // Three things are added (type 1200, Depth and the nested entry), one is removed
            // (Handle), and three are changed (type 900, Height and Frame).
            Assert.Equal((3, 1, 3, 3), (r.Counters.AddedCount, r.Counters.RemovedCount, r.Counters.ChangedCount, r.Counters.MajorCount));

            // Category 0.1 + types 0.25 / 3 + type values 0.2 / 2 + parameters 0.15 * 2 / 5 + nested 0
            // + materials 0 + version 0.05 + other hash 0.1 * 0.8 = 0.473.
            Assert.Equal(47, r.OverallSimilarityScore);
            // A score of 47 falls in the Low tier.
            Assert.Equal(SimilarityTier.Low, r.SimilarityTier);

            var same = service.Compare(a, aCopy);
            Assert.Equal(100, same.OverallSimilarityScore);
            Assert.Equal("Identical / Near Identical", same.SimilarityTierText);
            Assert.True(same.AreContentIdentical);
        }
    }
}
