/*
 * Covers collections, the dashboard, the settings page and thumbnails. Most tests start from
 * Scanned, which resets the shared database and scans one library built from name and category
 * pairs. Collections are changed through the repository calls the windows would make, then read
 * back through CollectionsViewModel and the browser's collection scope. The dashboard test seeds
 * health scores, creation dates, favourites and usage by saving family items, then RefreshData
 * builds the totals, band counts, lists and navigation. The thumbnail test writes its own files
 * and checks FamilyThumbnailCache directly.
 */
using App.FamilyAnalysis;
using App.Health.Rules;
using RalroLix.FamilyManager.Helpers;
using RalroLix.FamilyManager.Models;
using RalroLix.FamilyManager.Services;
using RalroLix.FamilyManager.ViewModels;
using Xunit;

namespace RalroLix.Tests.FamilyManager
{
    [Collection(FamilyDatabaseCollection.Name)]
    public class CollectionDashboardSettingsTests
    {
        private readonly FamilyDatabase _db;
        public CollectionDashboardSettingsTests(FamilyDatabase db) { _db = db; }

        /// <summary>
        /// Each pair becomes one .rfa file in the "lib" folder, tagged version 2023. The repository
        /// is returned only after the scan has stored the families.
        /// </summary>
        private FamilyRepository Scanned(params (string name, string category)[] families)
        {
            var repo = _db.Reset();
            var library = RfaWriter.Library("Office", _db.NewFolder("lib"));
            foreach (var (name, category) in families) RfaWriter.Write(Path.Combine(library.Path, name + ".rfa"), category, "2023");
            repo.InsertLibraryItem(library);
            new LibraryScanner(repo).ScanLibrary(library);
            return repo;
        }

        [Fact]
        public void CollectionIsCreatedFilledEmptiedAndDeleted()
        {
            var repo = Scanned(("Door", "Doors"), ("Desk", "Furniture"), ("Lamp", "Lighting Fixtures"));
            var families = repo.GetAllFamilies();
            var collections = new CollectionsViewModel(repo);
            var browser = new FamilyBrowserViewModel(repo);
            // What the window's new-collection dialog and the family menu hand to the repository.
            var kitchen = new CollectionItem { Name = "Kitchen", Icon = "🏠" };
            // The links below use kitchen.Id as the item holds it after saving.
            repo.SaveCollection(kitchen);
            // Every family except Lamp is linked, which leaves Door and Desk.
            foreach (var f in families.Where(f => f.FamilyName != "Lamp")) repo.AddCollectionFamilyLink(kitchen.Id, f.FamilyId);
            // This repeats a link already made, since the count of 2 expected below rules out
            // Lamp. A repeated link therefore adds no member.
            repo.AddCollectionFamilyLink(kitchen.Id, families[0].FamilyId);

            collections.RefreshCollections();
            Assert.Equal(("Kitchen", 2), (collections.Collections.Single().Name, collections.Collections.Single().FamilyCount));
            // With a collection id as its scope, the browser lists only that collection's members,
            // in name order.
            browser.SetScope(libraryName: "Kitchen", collectionId: kitchen.Id);
            Assert.Equal(new[] { "Desk", "Door" }, browser.Families.Select(f => f.FamilyName));

            repo.RemoveCollectionFamilyLink(kitchen.Id, families.Single(f => f.FamilyName == "Desk").FamilyId);
            // ApplyFilter re-reads the collection, so the removed link shows up as Desk dropping
            // out.
            browser.ApplyFilter();
            Assert.Equal(new[] { "Door" }, browser.Families.Select(f => f.FamilyName));

            // Deleting the collection also removes its member links, while all three families stay
            // in the catalogue.
            collections.DeleteCollectionCommand.Execute(collections.Collections.Single());
            Assert.Empty(repo.GetCollections());
            Assert.Empty(repo.GetCollectionMemberIds(kitchen.Id));
            Assert.Equal(3, repo.GetAllFamilies().Count);
        }

        [Fact]
        public void DashboardShowsTotalsRecentFrequentAndHealthBands()
        {
            var repo = Scanned(("A", "Doors"), ("B", "Doors"), ("C", "Furniture"), ("D", "Furniture"), ("E", "Casework"));
            var all = repo.GetAllFamilies();
            // There is one score in each health band, and the average is (95 + 80 + 65 + 45 + 10)
            // / 5 = 59.
            int[] scores = { 95, 80, 65, 45, 10 };
            for (int i = 0; i < all.Count; i++)
            {
                all[i].HealthScore = scores[i];
                // The creation dates run 1 to 5 January in list order, so the newest first order
                // is E, D, C, B, A.
                all[i].CreatedAt = new DateTime(2024, 1, 1 + i);
                // Only A is flagged as a favourite, so the favourites total is 1.
                all[i].IsFavorite = i == 0;
                repo.SaveFamilyItem(all[i]);
            }
            // A load or place records a use (FamilyManagerViewModel does this after FamilyService succeeds).
            all[2].UsageCount = 3; all[2].LastUsedAt = DateTime.Now.AddHours(-1); repo.SaveFamilyItem(all[2]);
            // E was used after C, so recent use lists E first. Families with no recorded use do
            // not appear in that list.
            all[4].UsageCount = 1; all[4].LastUsedAt = DateTime.Now; repo.SaveFamilyItem(all[4]);
            var navigated = new List<string>();
            // The navigation callback records only the page name and ignores its second argument.
            var dashboard = new DashboardViewModel(repo, (page, _) => navigated.Add(page));

            dashboard.RefreshData();

            Assert.Equal((5, 1, 1, 59), (dashboard.TotalFamilies, dashboard.TotalLibraries, dashboard.TotalFavorites, dashboard.AverageHealth));
            Assert.Equal((1, 1, 1, 1, 1), (dashboard.HealthExcellentCount, dashboard.HealthHealthyCount, dashboard.HealthNeedsReviewCount, dashboard.HealthWarningCount, dashboard.HealthCriticalCount));
            Assert.Equal(new[] { "E", "C" }, dashboard.RecentFamilies.Select(f => f.FamilyName));
            Assert.Equal(new[] { "E", "D", "C", "B", "A" }, dashboard.RecentlyAddedFamilies.Select(f => f.FamilyName));
            Assert.Equal(new[] { "C", "E" }, dashboard.AttentionFamilies.Select(f => f.FamilyName));
            // The quick favourites command navigates through the callback to the "Favorites" page.
            dashboard.QuickFavoritesCommand.Execute(null);
            Assert.Equal(new[] { "Favorites" }, navigated);
        }

        [Fact]
        public void SettingsShowTheDatabaseAndFactoryResetEmptiesTheCatalogue()
        {
            var repo = Scanned(("Door", "Doors"));
            // (The clear-cache command first empties the thumbnail service's WPF bitmap cache, which
            // cannot load here.)
            var settings = new SettingsViewModel(repo, new FamilyThumbnailCache());
            // The settings page shows the same database path that SqliteDatabase reports.
            Assert.Equal(SqliteDatabase.GetDatabasePath(), settings.DatabaseLocation);

            // The factory reset that FamilyManagerViewModel runs after its confirmation.
            repo.SaveSetting("FolderSortOption", "CountDesc");
            // ResetDatabase empties libraries, families and settings, so the saved sort option
            // disappears with them.
            new SchemaInitializer().ResetDatabase();
            Assert.Empty(repo.GetLibraryItems());
            Assert.Empty(repo.GetAllFamilies());
            // After the reset a missing setting reads as an empty string, not null.
            Assert.Equal("", repo.GetSetting("FolderSortOption"));
        }

        [Fact]
        public void ThumbnailIsTheEmbeddedPreviewElseACategoryPlaceholder()
        {
            _db.Reset();
            var folder = _db.NewFolder("thumbs");
            var preview = RfaWriter.Png();
            // A's file carries an embedded preview image, and B's file has none.
            var withPreview = new FamilyItem { FilePath = RfaWriter.Write(Path.Combine(folder, "A.rfa"), "Doors", "2023", png: preview), FamilyName = "A", Category = "Doors", FileHash = "a1" };
            var without = new FamilyItem { FilePath = RfaWriter.Write(Path.Combine(folder, "B.rfa"), "Doors", "2023"), FamilyName = "B", Category = "Doors", FileHash = "b2" };
            var cache = new FamilyThumbnailCache();

            // For a family with a preview, the cached file holds exactly the embedded bytes.
            Assert.Equal(preview, File.ReadAllBytes(cache.GetThumbnailPath(withPreview)));
            var placeholder = File.ReadAllBytes(cache.GetThumbnailPath(without));
            // Only the placeholder's first four bytes are compared, not its image content.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, placeholder.Take(4));
            // The lookup stores the path on the item's ThumbnailPath, and a repeat lookup returns
            // that same path.
            Assert.Equal(without.ThumbnailPath, cache.GetThumbnailPath(without));
        }
    }
}
