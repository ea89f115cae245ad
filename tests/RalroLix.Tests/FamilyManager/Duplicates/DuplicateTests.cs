/*
 * Checks both duplicate tools on DuplicateCatalogue.Standard. DuplicateDetectionViewModel scores
 * family pairs within a category, filters them by tier and passes a chosen pair to a compare
 * callback. DuplicateFamilyService, with its V2 view model, stores fingerprints and groups in the
 * database, picks a suggested primary, keeps ignored groups hidden across rescans and clears
 * results. Deleting a group moves non-primary files to the Recycle Bin and removes their rows only
 * when that succeeds or the file is already gone.
 */
using App.FamilyAnalysis;
using App.Health.Rules;
using RalroLix.FamilyManager.Duplicates.Models;
using RalroLix.FamilyManager.Duplicates.ViewModels;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.ViewModels;
using Xunit;

namespace RalroLix.Tests.FamilyManager.Duplicates
{
    [Collection(FamilyDatabaseCollection.Name)]
    public class DuplicateTests
    {
        private readonly FamilyDatabase _db;
        public DuplicateTests(FamilyDatabase db) { _db = db; }

        [Fact]
        public void PairsScanFindsPairsAboveTheThresholdWithinACategory()
        {
            var c = DuplicateCatalogue.Standard(_db);
            var vm = new DuplicateDetectionViewModel(c.Repo, new DuplicateFamilyDetector());
            (FamilyItem, FamilyItem) compared = default;
            // This captures the pair the compare command hands over, so the test can check it.
            vm.OnCompareRequested = (a, b) => compared = (a, b);

            vm.RunDuplicateScan();

            // Same hash: 1.0. Same name after normalising, category and type count, 60 % of the
            // size: 0.5 + 0.2 + 0.15 + 0.15 * 0.6 = 0.94. The bookshelf scores far below 0.7.
            Assert.Equal(new[] { 1.0, 1.0, 0.94, 0.94 }, vm.DuplicateMatches.Select(m => m.SimilarityScore));
            // Pairs scoring 1.0 are Exact, and pairs scoring 0.94 are Probable.
            Assert.Equal(new[] { DuplicateMatchTier.Exact, DuplicateMatchTier.Exact, DuplicateMatchTier.Probable, DuplicateMatchTier.Probable },
                vm.DuplicateMatches.Select(m => m.Tier));
            // Pairs are formed only within one category.
            Assert.All(vm.DuplicateMatches, m => Assert.Equal(m.FamilyA.Category, m.FamilyB.Category));
            Assert.DoesNotContain(vm.DuplicateMatches, m => m.FamilyA.FamilyName == "Bookshelf Tall" || m.FamilyB.FamilyName == "Bookshelf Tall");

            // The Exact filter leaves the two same-hash pairs: the chairs and the doors.
            vm.SelectedFilter = "Exact Only (100%)";
            Assert.Equal(2, vm.TotalDuplicatesCount);
            var door = vm.DuplicateMatches.Single(m => m.FamilyA.Category == "Doors");
            // Running the compare command passes the match's two families, in order, to
            // OnCompareRequested.
            vm.CompareMatchCommand.Execute(door);
            Assert.Equal((door.FamilyA, door.FamilyB), compared);
        }

        [Fact]
        public async Task GroupAnalysisPersistsGroupsAndAnIgnoredGroupStaysIgnoredOnRescan()
        {
            var c = DuplicateCatalogue.Standard(_db);
            // A fresh DuplicateRepository later reads the same fingerprints and groups, so they
            // are kept in the database and not in the instance.
            var service = new DuplicateFamilyService(c.Repo, new DuplicateRepository());
            var vm = new DuplicateDetectionV2ViewModel(service);

            await vm.RunAnalysisAsync();

            // One fingerprint is stored for each of the six families, the bookshelf included.
            Assert.Equal(6, new DuplicateRepository().LoadFingerprints().Count);
            // Both groups are exact: the chairs and the doors.
            Assert.Equal(2, vm.TotalGroupsCount);
            Assert.Equal(2, vm.ExactCount);
            var chairs = vm.Groups.Single(g => g.Category == "Furniture");
            // The chair group holds the two Office Chair copies and Office Chair_v2.
            Assert.Equal(3, chairs.FamilyCount);
            Assert.Equal("Office Chair_v2", chairs.SuggestedPrimary.FamilyName); // the healthiest
            Assert.DoesNotContain(chairs.Members, m => m.Family.FamilyName == "Bookshelf Tall");

            // Stored: a new service reads the same groups, members and primary back.
            var stored = new DuplicateFamilyService(c.Repo, new DuplicateRepository()).GetGroups();
            Assert.Equal(vm.Groups.Select(g => g.GroupId).OrderBy(x => x), stored.Select(g => g.GroupId).OrderBy(x => x));
            Assert.Equal("Office Chair_v2", stored.Single(g => g.GroupId == chairs.GroupId).SuggestedPrimary.FamilyName);

            var doors = vm.Groups.Single(g => g.Category == "Doors");
            // Ignoring a group removes it from the view model's list straight away.
            vm.ToggleIgnoreGroupCommand.Execute(doors);
            Assert.Equal(new[] { chairs.GroupId }, vm.Groups.Select(g => g.GroupId));

            // The rescan keeps the ignored door group out of the list.
            await vm.RunAnalysisAsync();
            Assert.Equal(new[] { chairs.GroupId }, vm.Groups.Select(g => g.GroupId));
            // Passing true to GetGroups includes ignored groups, and the door group is the only
            // ignored one.
            var ignored = Assert.Single(service.GetGroups(true), g => g.IsIgnored);
            Assert.Equal(doors.GroupId, ignored.GroupId);

            // Clearing drops the results but keeps the ignore decision.
            vm.ClearAnalysisCommand.Execute(null);
            // The list, the service's current groups and the stored ignore decision are each
            // checked separately.
            Assert.Empty(vm.Groups);
            Assert.Empty(service.GetGroups());
            Assert.Equal(new[] { doors.GroupId }, service.GetGroups(true).Select(g => g.GroupId));
        }

        [Fact]
        public async Task DeletingAGroupKeepsTheRowsWhenTheFilesCannotBeRecycled()
        {
            var c = DuplicateCatalogue.Standard(_db);
            var service = new DuplicateFamilyService(c.Repo, new DuplicateRepository());
            await service.AnalyzeAsync();
            var doors = service.GetGroups().Single(g => g.Category == "Doors");
            // The copy is the door member that is not the suggested primary, so it is the only
            // file a group delete touches.
            var copy = doors.Members.Single(m => !m.IsSuggestedPrimary).Family;

            // No shell here: the move to the Recycle Bin fails, so file, rows and group stay.
            var failed = service.DeleteGroup(doors);
            Assert.False(failed.Success);
            // The failure result names the file that could not be recycled.
            Assert.Equal(new[] { copy.FilePath }, failed.FailedFilePaths);
            Assert.True(File.Exists(copy.FilePath));
            Assert.NotNull(c.Repo.GetFamilyById(copy.FamilyId));
            Assert.Contains(service.GetGroups(), g => g.GroupId == doors.GroupId);

            // A copy whose file is already gone has nothing to recycle: its rows and the group go.
            File.Delete(copy.FilePath);
            // With the file gone, the delete succeeds, removes one family's rows, keeps the
            // primary and drops the group.
            var done = service.DeleteGroup(doors);
            Assert.True(done.Success);
            Assert.Equal(1, done.DeletedCount);
            Assert.Null(c.Repo.GetFamilyById(copy.FamilyId));
            Assert.NotNull(c.Repo.GetFamilyById(doors.SuggestedPrimary.FamilyId));
            Assert.DoesNotContain(service.GetGroups(), g => g.GroupId == doors.GroupId);
        }
    }
}
