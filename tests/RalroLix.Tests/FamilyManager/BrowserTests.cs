/*
 * Runs the family browser view model over a catalogue of two scanned libraries on disk, checking
 * search, version, category and library-scope filtering, the folder tree with its counts,
 * breadcrumbs and sort, and favourites plus deleting a family from the catalogue. Each test starts
 * from Catalogue, which resets the shared database, writes the family files, stores each library
 * and scans it. Only then is a view model built on the returned repository. Families always come
 * back in name order, so the assertions check order as well as membership.
 */
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.Services;
using RalroLix.FamilyManager.ViewModels;
using Xunit;

namespace RalroLix.Tests.FamilyManager
{
    /// <summary>
    /// Every class in this collection shares one FamilyDatabase fixture, and xUnit runs them one at
    /// a time, which the per-test Reset depends on.
    /// </summary>
    [Collection(FamilyDatabaseCollection.Name)]
    public class BrowserTests
    {
        private readonly FamilyDatabase _db;
        public BrowserTests(FamilyDatabase db) { _db = db; }

        /// <summary>Two libraries: Office (Doors_Int/Door-A, Doors_Int/Glass/Door-B, Desk) and Other (Door-C).</summary>
        private (FamilyRepository repo, LibraryItem office, LibraryItem other) Catalogue()
        {
            // Reset hands back a repository on an emptied database, so every count below comes
            // from this method's files alone.
            var repo = _db.Reset();
            var office = RfaWriter.Library("Office", _db.NewFolder("office"));
            var other = RfaWriter.Library("Other", _db.NewFolder("other"));
            RfaWriter.Write(Path.Combine(office.Path, "Doors_Int", "Door-A.rfa"), "Doors", "2023");
            RfaWriter.Write(Path.Combine(office.Path, "Doors_Int", "Glass", "Door-B.rfa"), "Doors", "2024");
            RfaWriter.Write(Path.Combine(office.Path, "Desk.rfa"), "Furniture", "2024");
            // This folder holds no family file, yet the folder tree still lists it as a child of
            // Office.
            Directory.CreateDirectory(Path.Combine(office.Path, "Empty"));
            RfaWriter.Write(Path.Combine(other.Path, "Door-C.rfa"), "Doors", "2023");
            // Each library row is inserted and then scanned, so its families are stored against
            // that library.
            foreach (var lib in new[] { office, other }) { repo.InsertLibraryItem(lib); new LibraryScanner(repo).ScanLibrary(lib); }
            return (repo, office, other);
        }

        /// <summary>
        /// This keeps the view model's current order, so comparing it with an array also checks the
        /// sort.
        /// </summary>
        private static string[] Names(FamilyBrowserViewModel vm) => vm.Families.Select(f => f.FamilyName).ToArray();

        [Fact]
        public void SearchAndFiltersNarrowTheFamilies()
        {
            var (repo, office, _) = Catalogue();
            var vm = new FamilyBrowserViewModel(repo);
            // LoadInitialFilters fills the category list, which begins with "All Categories" and
            // then holds each scanned category once. ApplyFilter fills Families.
            vm.LoadInitialFilters();
            vm.ApplyFilter();
            Assert.Equal(new[] { "Desk", "Door-A", "Door-B", "Door-C" }, Names(vm));
            Assert.Equal(new[] { "All Categories", "Doors", "Furniture" }, vm.Categories);

            // Setting SearchText re-filters at once, with no ApplyFilter call. The lower-case
            // "door" still finds "Door-A".
            vm.SearchText = "door";
            Assert.Equal(new[] { "Door-A", "Door-B", "Door-C" }, Names(vm));
            // The version filter narrows the search result: Door-B is 2024, so it drops out.
            vm.SelectedVersion = "2023";
            Assert.Equal(new[] { "Door-A", "Door-C" }, Names(vm));
            // Scoping to Office drops Door-C, which sits in the Other library.
            vm.SetScope(office.Id, office.Name);
            Assert.Equal(new[] { "Door-A" }, Names(vm));
            // "All Versions" and an empty search lift those two filters, so only the category
            // filter and the scope remain, leaving Desk.
            vm.SelectedVersion = "All Versions";
            vm.SearchText = "";
            vm.SelectedCategory = "Furniture";
            Assert.Equal(new[] { "Desk" }, Names(vm));
        }

        [Fact]
        public void FolderTreeCountsFamiliesAndAFolderShowsItsSubtree()
        {
            var (repo, office, _) = Catalogue();
            var vm = new FamilyBrowserViewModel(repo);
            vm.SetScope(office.Id, office.Name);

            var root = vm.RootFolders.Single();
            // The total counts the whole subtree (Door-A, Door-B, Desk), while the direct count
            // covers only the root's own file (Desk).
            Assert.Equal(("Office", 3, 1), (root.Name, root.TotalFamilyCount, root.DirectFamilyCount));
            Assert.Equal(new[] { "Doors_Int", "Empty" }, root.Children.Select(c => c.Name));
            var doors = root.Children[0];
            Assert.Equal((2, 1, "Glass"), (doors.TotalFamilyCount, doors.DirectFamilyCount, doors.Children.Single().Name));

            // A selected folder lists its whole subtree, so Door-B in Glass shows. The breadcrumbs
            // run library, root folder, then the folder, which is why "Office" appears twice.
            vm.SelectedFolder = doors;
            Assert.Equal(new[] { "Door-A", "Door-B" }, Names(vm));
            Assert.Equal(new[] { "Office", "Office", "Doors_Int" }, vm.Breadcrumbs.Select(b => b.Title));
            vm.SelectedFolder = doors.Children[0];
            Assert.Equal(new[] { "Door-B" }, Names(vm));

            // The sort command reorders the children and also stores the choice as the
            // "FolderSortOption" setting.
            vm.SortFoldersCommand.Execute("NameDesc");
            Assert.Equal(new[] { "Empty", "Doors_Int" }, vm.RootFolders.Single().Children.Select(c => c.Name));
            Assert.Equal("NameDesc", repo.GetSetting("FolderSortOption"));
        }

        [Fact]
        public void FavouritesAndCatalogueDelete()
        {
            var (repo, office, _) = Catalogue();
            var vm = new FamilyBrowserViewModel(repo);
            // With no scope set, ApplyFilter lists every family, so Door-B can be looked up by
            // name.
            vm.ApplyFilter();
            // The favourite command also touches WPF's dispatcher: it is left to the repository call it makes.
            repo.SetFavorite(vm.Families.Single(f => f.FamilyName == "Door-B").FamilyId, true);

            // The favourites scope lists only families flagged through SetFavorite.
            vm.SetScope(libraryName: "Favorites", isFavorites: true);
            Assert.Equal(new[] { "Door-B" }, Names(vm));

            // Deleting removes the family from the view and from the repository, but its .rfa file
            // stays on disk.
            vm.DeleteFamilyCommand.Execute(vm.Families[0]);
            Assert.Empty(vm.Families);
            Assert.DoesNotContain(repo.GetAllFamilies(), f => f.FamilyName == "Door-B");
            Assert.True(File.Exists(Path.Combine(office.Path, "Doors_Int", "Glass", "Door-B.rfa")));
        }
    }
}
