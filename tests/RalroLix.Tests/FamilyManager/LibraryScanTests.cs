/*
 * Covers LibraryScanner and library settings against the shared database, with each test resetting
 * it and writing its own folder. The first test scans a tree holding a typed door, two desk files
 * and one file that is not a family, then checks what reached the catalogue. The second test
 * changes, deletes and adds files between scans, then moves the folder away. The third disables
 * one library and removes another through SettingsViewModel.
 */
using App.Health.Rules;
using RalroLix.FamilyManager.Services;
using RalroLix.FamilyManager.ViewModels;
using Xunit;

namespace RalroLix.Tests.FamilyManager
{
    /// <summary>
    /// Joining the collection makes these tests run one at a time on the shared database.
    /// </summary>
    [Collection(FamilyDatabaseCollection.Name)]
    public class LibraryScanTests
    {
        private readonly FamilyDatabase _db;
        public LibraryScanTests(FamilyDatabase db) { _db = db; }

        [Fact]
        public void AddedLibraryIsScannedIntoTheCatalogueWithTypesAndParameters()
        {
            var repo = _db.Reset();
            var folder = _db.NewFolder("lib");
            // Files in subfolders are found, and the door's two types each carry a Width value.
            RfaWriter.Write(Path.Combine(folder, "Doors", "Door-Single.rfa"), "Doors", "2023", RfaWriter.Types(("750 x 2000", "750"), ("900 x 2100", "900")));
            RfaWriter.Write(Path.Combine(folder, "Furniture", "Desk.rfa"), "Furniture", "2024");
            // The report counts two additions out of three well-formed files, so one of the two
            // desk files is passed over without an error.
            RfaWriter.Write(Path.Combine(folder, "Furniture", "Desk.0001.rfa"), "Furniture", "2024");
            // This file has no OLE signature and is the scan's single error.
            File.WriteAllText(Path.Combine(folder, "Fake.rfa"), new string('x', 600));
            var library = RfaWriter.Library("Office", folder);
            repo.InsertLibraryItem(library);

            var report = new LibraryScanner(repo).ScanLibrary(library);

            Assert.Equal((2, 1), (report.AddedCount, report.ErrorCount));
            var door = repo.GetAllFamilies().Single(f => f.FamilyName == "Door-Single");
            // LibraryName is taken from the library item the scan was given.
            Assert.Equal(("Doors", "2023", 2, "Office"), (door.Category, door.RevitVersion, door.TypeCount, door.LibraryName));
            Assert.Equal(new[] { "750 x 2000", "900 x 2100" }, repo.GetFamilyTypes(door.FamilyId).Select(t => t.TypeName));
            Assert.Equal("900", repo.GetFamilyTypes(door.FamilyId)[1].Parameters["Width"]);
            // Both types share Width, and the parameter list holds it once.
            Assert.Equal(new[] { "Width" }, repo.GetFamilyParameters(door.FamilyId).Select(p => p.ParameterName));
            var stored = repo.GetLibraryItems().Single();
            Assert.Equal(2, stored.FamilyCount);
            Assert.NotNull(stored.LastScanned);
        }

        [Fact]
        public void RescanUpdatesChangedFilesDropsDeletedOnesAndKeepsWhatTheUserSet()
        {
            var repo = _db.Reset();
            var folder = _db.NewFolder("lib");
            var door = RfaWriter.Write(Path.Combine(folder, "Door.rfa"), "Doors", "2023", RfaWriter.Types(("A", "1")));
            var desk = RfaWriter.Write(Path.Combine(folder, "Desk.rfa"), "Furniture", "2023");
            var chair = RfaWriter.Write(Path.Combine(folder, "Chair.rfa"), "Furniture", "2023");
            var library = RfaWriter.Library("Office", folder);
            repo.InsertLibraryItem(library);
            var scanner = new LibraryScanner(repo);
            scanner.ScanLibrary(library);
            var doorId = repo.GetAllFamilies().Single(f => f.FamilyName == "Door").FamilyId;
            // The favorite is set before the rescan so the test can show that the rescan keeps it.
            repo.SetFavorite(doorId, true);

            RfaWriter.Write(door, "Doors", "2024", RfaWriter.Types(("A", "1"), ("B", "2")));
            // The write time is moved forward so that it differs from the one catalogued at the
            // first scan.
            File.SetLastWriteTime(door, DateTime.Now.AddMinutes(5));
            File.Delete(desk);
            RfaWriter.Write(Path.Combine(folder, "Sub", "Lamp.rfa"), "Lighting Fixtures", "2023");
            var report = scanner.ScanLibrary(library);

            // The lamp is added, the door updated and the chair unchanged. The deleted desk is
            // dropped from the catalogue.
            Assert.Equal((1, 1, 1), (report.AddedCount, report.UpdatedCount, report.UnchangedCount));
            var families = repo.GetAllFamilies();
            Assert.Equal(new[] { "Chair", "Door", "Lamp" }, families.Select(f => f.FamilyName));
            var updated = families.Single(f => f.FamilyName == "Door");
            // The update keeps the family's id and favorite flag while taking the new version and
            // type count.
            Assert.Equal((doorId, true, "2024", 2), (updated.FamilyId, updated.IsFavorite, updated.RevitVersion, updated.TypeCount));
            Assert.Equal(2, repo.GetFamilyTypes(doorId).Count);
            Assert.Equal(3, repo.GetLibraryItems().Single().FamilyCount);

            // When the folder is gone, the scan reports an error and keeps the three catalogued
            // families instead of deleting them.
            Directory.Move(folder, folder + "-offline");
            Assert.Equal(1, scanner.ScanLibrary(library).ErrorCount);
            Assert.Equal(3, repo.GetAllFamilies().Count);
        }

        [Fact]
        public void DisabledLibraryIsHiddenFromTheBrowserAndARemovedOneTakesItsFamilies()
        {
            var repo = _db.Reset();
            var libA = RfaWriter.Library("A", _db.NewFolder("a"));
            var libB = RfaWriter.Library("B", _db.NewFolder("b"));
            RfaWriter.Write(Path.Combine(libA.Path, "Door.rfa"), "Doors", "2023");
            RfaWriter.Write(Path.Combine(libB.Path, "Desk.rfa"), "Furniture", "2023");
            foreach (var lib in new[] { libA, libB }) { repo.InsertLibraryItem(lib); new LibraryScanner(repo).ScanLibrary(lib); }
            var settings = new SettingsViewModel(repo, new FamilyThumbnailCache());
            // RefreshLibraries loads the Libraries list that the commands below are given.
            settings.RefreshLibraries();

            settings.ToggleLibraryCommand.Execute(settings.Libraries.Single(l => l.Name == "A"));
            // Once library A is disabled, its family is left out of SearchFamilies and the change
            // is stored.
            Assert.Equal(new[] { "Desk" }, repo.SearchFamilies().Select(f => f.FamilyName));
            Assert.False(repo.GetLibraryItems().Single(l => l.Name == "A").IsEnabled);

            // Removing B deletes its library item and its families. A's door still appears in
            // GetAllFamilies while A is disabled.
            settings.RemoveLibraryCommand.Execute(settings.Libraries.Single(l => l.Name == "B"));
            Assert.Equal(new[] { "A" }, repo.GetLibraryItems().Select(l => l.Name));
            Assert.Equal(new[] { "Door" }, repo.GetAllFamilies().Select(f => f.FamilyName));
        }
    }
}
