/*
 * Exercises FamilyService's three Revit operations: loading a family file into a project, placing
 * an instance of a chosen type, and opening the file as its own document. Each test builds a fresh
 * project through Project(). Project() writes a door .rfa and registers, in the project's
 * Application, the category and two type names that a load of that exact path reads. Loading,
 * placing and opening therefore all resolve to the same registered content. The tests share
 * nothing but the temp directory.
 */
using App.FamilyAnalysis;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace RalroLix.Tests.FamilyManager
{
    /// <summary>Load, place and open a library family in the project (the Family Manager's Revit work).</summary>
    public class FamilyServiceTests
    {
        private static (UIApplication app, string path) Project()
        {
            // A new folder per call keeps each test's file apart from every other test's.
            var folder = Path.Combine(Path.GetTempPath(), "ralrolix-fm-revit-" + Guid.NewGuid().ToString("N"));
            var path = RfaWriter.Write(Path.Combine(folder, "Door-Single.rfa"), "Doors", "2023");
            var application = new Application();
            // FamilyFiles is keyed by the path string that the tests later pass to the service. A
            // path without an entry, such as the ".missing" one, has nothing to load.
            application.FamilyFiles[path] = new FamilyFileContent
            {
                Category = new Category(BuiltInCategory.OST_Doors, "Doors"),
                TypeNames = { "750 x 2000", "900 x 2100" }
            };
            return (new UIApplication(new Document(application)), path);
        }

        [Fact]
        public void LoadingBringsTheFamilyWithItsTypesAndLoadingAgainReloadsIt()
        {
            var (app, path) = Project();
            var doc = app.ActiveUIDocument.Document;
            var service = new FamilyService();

            // The service's error text is the assertion message, so a failed load shows its
            // reason.
            Assert.True(service.LoadFamilyFromFile(doc, path, out var family, out var error), error);
            Assert.Equal(("Door-Single", "Doors"), (family.Name, family.FamilyCategory.Name));
            // The two symbols come from the two TypeNames registered in Project().
            Assert.Equal(2, family.GetFamilySymbolIds().Count);

            // Loading the same path again must return the already loaded family (same Id) and must
            // not add a second Family element.
            Assert.True(service.LoadFamilyFromFile(doc, path, out var again, out _));
            Assert.Equal(family.Id, again.Id);
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Family)).ToElements());

            // A path with neither a file nor a registered entry makes the load return false, with
            // the jhf() message as its error.
            Assert.False(service.LoadFamilyFromFile(doc, path + ".missing", out _, out error));
            Assert.Equal(Resources2.Messages.jhf(), error);
        }

        [Fact]
        public void PlacingLoadsActivatesTheChosenTypeAndPlacesWhereTheUserClicks()
        {
            var (app, path) = Project();
            var uiDoc = app.ActiveUIDocument;
            // Both queued points are consumed by a single placement call, which is why two
            // instances are expected below.
            uiDoc.Selection.QueuePoint(new XYZ(1, 2, 0), new XYZ(5, 2, 0));

            Assert.True(new FamilyService().PlaceFamilyInstance(uiDoc, path, "900 x 2100", out var error), error);

            // PromptedPlacements records the symbol each placement prompt used. Single() also
            // asserts there was only one prompt.
            var symbol = uiDoc.PromptedPlacements.Single();
            Assert.Equal(("900 x 2100", true), (symbol.Name, symbol.IsActive));
            var placed = new FilteredElementCollector(uiDoc.Document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
            Assert.Equal(2, placed.Count);
            Assert.All(placed, i => Assert.Equal(symbol.Id, i.Symbol.Id));
        }

        [Fact]
        public void OpeningMakesTheFamilyFileTheActiveDocument()
        {
            var (app, path) = Project();

            Assert.True(new FamilyService().OpenDocument(app, path, out var error), error);

            // After OpenDocument, the active UI document is the family file itself, marked as a
            // family document.
            Assert.Equal((path, true), (app.ActiveUIDocument.Document.PathName, app.ActiveUIDocument.Document.IsFamilyDocument));
        }
    }
}
