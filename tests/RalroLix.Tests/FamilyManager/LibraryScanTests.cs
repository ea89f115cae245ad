using RalroLix.FamilyManager.Services;
using Xunit;

namespace RalroLix.Tests.FamilyManager
{
    [Collection(FamilyDatabaseCollection.Name)]
    public class LibraryScanTests
    {
        private readonly FamilyDatabase _db;
        public LibraryScanTests(FamilyDatabase db) { _db = db; }

        [Fact]
        public void AddedLibraryIsScannedIntoTheCatalogue()
        {
            var repo = _db.Reset();
            var folder = _db.NewFolder("lib");
            RfaWriter.Write(Path.Combine(folder, "Doors", "Door-Single.rfa"), "Doors", "2023", RfaWriter.Types(("750 x 2000", "750"), ("900 x 2100", "900")));
            RfaWriter.Write(Path.Combine(folder, "Furniture", "Desk.rfa"), "Furniture", "2024");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a family");
            var library = RfaWriter.Library("Office", folder);
            repo.InsertLibraryItem(library);

            var report = new LibraryScanner(repo).ScanLibrary(library);

            Assert.Equal(2, report.AddedCount);
            var door = repo.GetAllFamilies().Single(f => f.FamilyName == "Door-Single");
            Assert.Equal(("Doors", "2023", 2, "Office"), (door.Category, door.RevitVersion, door.TypeCount, door.LibraryName));
            Assert.Equal(new[] { "750 x 2000", "900 x 2100" }, repo.GetFamilyTypes(door.FamilyId).Select(t => t.TypeName));
            Assert.Equal("900", repo.GetFamilyTypes(door.FamilyId)[1].Parameters["Width"]);
            Assert.Equal(new[] { "Width" }, repo.GetFamilyParameters(door.FamilyId).Select(p => p.ParameterName));
            var stored = repo.GetLibraryItems().Single();
            Assert.Equal(2, stored.FamilyCount);
            Assert.NotNull(stored.LastScanned);
        }
    }
}
