/*
 * Runs the project audit end to end through FamilyManagerViewModel. Audited() empties the shared
 * database and scans a four-family library. It then renames one catalogue entry, builds a
 * five-family project, and executes ScanProjectCommand. The view model's Revit callback runs every
 * action directly on the model's UIApplication, so each command is finished when Execute returns.
 * The tests check matches, summary counts, findings and the saved session, then that a link
 * persists into the next audit, then the export, purge and select commands acting on the project
 * document. The class joins the database collection, so its tests never run alongside other
 * database tests.
 */
using System.Data.SQLite;
using App.FamilyAnalysis;
using App.Health.Rules;
using Autodesk.Revit.DB;
using RalroLix.FamilyManager.ProjectAudit.Models;
using RalroLix.FamilyManager.ViewModels;
using Xunit;

namespace RalroLix.Tests.FamilyManager.Health
{
    /// <summary>The project audit from the Family Manager: scan, match, findings, score, saved session; then its actions in Revit.</summary>
    [Collection(FamilyDatabaseCollection.Name)]
    public class ProjectAuditTests
    {
        /// <summary>
        /// The collection fixture supplies this instance, so every test in the collection uses the
        /// same database root.
        /// </summary>
        private readonly FamilyDatabase _db;
        public ProjectAuditTests(FamilyDatabase db) { _db = db; }

        private (ProjectModel model, FamilyManagerViewModel vm, FamilyRepository repo) Audited()
        {
            // Reset empties every table, so rows from earlier tests don't leak into these counts.
            var repo = _db.Reset();
            ProjectModel.ScanLibrary(repo, _db,
                ("Door-Single", "Doors", "2026", new[] { ("750 x 2000", "750") }),
                ("Chair-Office", "Furniture", "2024", new[] { ("Standard", "500") }),
                ("Desk Standard", "Furniture", "2024", new[] { ("1600", "1600") }),
                ("LMP-01", "Lighting Fixtures", "2024", new[] { ("60W", "100") }));
            // The lamp is catalogued under another name than its file's.
            var lamp = repo.GetAllFamilies().Single(f => f.FamilyName == "LMP-01");
            // After this rename, the lamp's catalogue name no longer equals its file name or the
            // project family "LMP-01". The scan still reports a NameExact match to "Wall Lamp".
            lamp.FamilyName = "Wall Lamp";
            repo.SaveFamilyItem(lamp);

            var model = new ProjectModel();
            model.Family("Door-Single", "Doors", new[] { "750 x 2000" }, placedPerType: 2);
            // The misspelled "Desk Standrd" is expected to reach "Desk Standard" as a Strong
            // match. It has no placed instances, so it is Unused.
            model.Family("Desk Standrd", "Furniture", new[] { "1600" });
            model.Family("LMP-01", "Lighting Fixtures", new[] { "60W" }, placedPerType: 1);
            // "My Chair" has no library family by that name, so it stays NotInLibrary until the
            // linking test ties it to "Chair-Office".
            model.Family("My Chair", "Furniture", new[] { "Standard" }, placedPerType: 1);
            // The sofa is unplaced and unmatched, so it draws both the usage finding and the
            // library-match finding checked below.
            model.Family("Sofa Lounge", "Furniture", new[] { "3 Seat" });
            model.Doc.ActiveView = model.Doc.AddElement(new ViewPlan { Name = "Level 1" });

            // The callback invokes the action at once on the model's application, so the commands
            // run synchronously.
            var vm = new FamilyManagerViewModel(action => action(model.App));
            vm.ProjectAuditVM.ScanProjectCommand.Execute(null);
            return (model, vm, repo);
        }

        /// <summary>
        /// Single() fails the test if the name is missing or appears twice in the audit.
        /// </summary>
        private static ProjectFamilyAuditResult Row(FamilyManagerViewModel vm, string name)
            => vm.ProjectAuditVM.AuditResult.FamilyResults.Single(r => r.FamilyName == name);

        [Fact]
        public void ScanMatchesTheProjectFamiliesToTheLibraryScoresAndSavesTheAudit()
        {
            var (_, vm, _) = Audited();

            var audit = vm.ProjectAuditVM.AuditResult;
            // IsAuditing is false again once the scan has completed.
            Assert.False(vm.ProjectAuditVM.IsAuditing);
            Assert.Equal((LibraryMatchKind.NameExact, "Door-Single", FamilyUsageStatus.Used, FamilyVersionStatus.Outdated),
                (Row(vm, "Door-Single").LibraryMatchStatus, Row(vm, "Door-Single").MatchedLibraryFamily.FamilyName, Row(vm, "Door-Single").UsageStatus, Row(vm, "Door-Single").VersionStatus));
            Assert.Equal((LibraryMatchKind.Strong, "Desk Standard", FamilyUsageStatus.Unused),
                (Row(vm, "Desk Standrd").LibraryMatchStatus, Row(vm, "Desk Standrd").MatchedLibraryFamily.FamilyName, Row(vm, "Desk Standrd").UsageStatus));
            Assert.Equal((LibraryMatchKind.NameExact, "Wall Lamp"), (Row(vm, "LMP-01").LibraryMatchStatus, Row(vm, "LMP-01").MatchedLibraryFamily.FamilyName));
            Assert.Equal(LibraryMatchKind.NotInLibrary, Row(vm, "Sofa Lounge").LibraryMatchStatus);

            var s = audit.Summary;
            // The three used families are the three with placed instances: the door, LMP-01 and
            // "My Chair". The desk and the sofa are unused, and only the door is outdated.
            Assert.Equal((5, 3, 2, 2, 2, 1), (s.TotalLoaded, s.TotalUsed, s.TotalUnused, s.MatchedCount, s.NotInLibraryCount, s.OutdatedCount));
            // A range rather than a value: the score must be neither perfect nor zero.
            Assert.InRange(s.ProjectScore, 1, 99);
            Assert.Contains(Row(vm, "Sofa Lounge").Findings, f => f.RuleId == new UsageAuditRule().RuleId);
            Assert.Contains(Row(vm, "Sofa Lounge").Findings, f => f.RuleId == new LibraryMatchAuditRule().RuleId);
            Assert.Contains(Row(vm, "Door-Single").Findings, f => f.RuleId == new VersionAuditRule().RuleId);

            using var conn = new SqliteDatabase().OpenConnection();
            // The session and its result rows are read straight from SQLite, which proves the
            // audit was saved. The title "Tower A" comes from the project document's Title.
            using var cmd = new SQLiteCommand("SELECT ProjectTitle, TotalLoaded, MatchedCount, ProjectScore, (SELECT COUNT(*) FROM ProjectFamilyResults WHERE SessionId = s.SessionId) FROM ProjectSessions s", conn);
            using var reader = cmd.ExecuteReader();
            Assert.True(reader.Read());
            // ProjectScore goes through GetValue and Convert.ToInt64, so the check works whatever
            // numeric type the column returns.
            Assert.Equal(("Tower A", 5L, 2L, (long)s.ProjectScore, 5L), (reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2), Convert.ToInt64(reader.GetValue(3)), reader.GetInt64(4)));
        }

        [Fact]
        public void LinkingAProjectFamilyToALibraryFamilyMatchesItOnTheNextAudit()
        {
            var (_, vm, repo) = Audited();
            // LinkToLibrary takes its library side from the browser's selected family, so that
            // family is chosen first.
            vm.BrowserVM.SelectedFamily = repo.GetAllFamilies().Single(f => f.FamilyName == "Chair-Office");

            vm.LinkToLibrary(Row(vm, "My Chair"));
            // The row shows the link straight away, before any rescan.
            Assert.Equal(LibraryMatchKind.NameExact, Row(vm, "My Chair").LibraryMatchStatus);
            // Rescanning proves the link was stored. The match now carries full confidence, and
            // three families count as matched instead of two.
            vm.ProjectAuditVM.ScanProjectCommand.Execute(null);

            Assert.Equal((LibraryMatchKind.NameExact, "Chair-Office", 1.0),
                (Row(vm, "My Chair").LibraryMatchStatus, Row(vm, "My Chair").MatchedLibraryFamily.FamilyName, Row(vm, "My Chair").MatchConfidence));
            Assert.Equal(3, vm.ProjectAuditVM.AuditResult.Summary.MatchedCount);
        }

        [Fact]
        public void ExportPurgeAndSelectActOnTheProjectThroughTheAuditsLists()
        {
            var (model, vm, _) = Audited();
            var folder = _db.NewFolder("export");
            // The dialog hooks are replaced by delegates that pass the offered names straight to
            // the request methods, so nothing waits on the user and exports go to a temp folder.
            vm.OnExportDialogRequested = list => vm.RequestExportFamiliesToLibrary(list.Select(r => r.FamilyName).ToList(), folder);
            vm.OnPurgeDialogRequested = list => vm.RequestPurgeFamilies(list.Select(r => r.FamilyName).ToList());

            vm.ProjectAuditVM.ExportMissingCommand.Execute(null);
            // Only the two families missing from the library are exported. Each file name is
            // trimmed by the length of the jid() text before comparing.
            Assert.Equal(new[] { "My Chair", "Sofa Lounge" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order()
                .Select(f => f.Substring(0, f.Length - Resources2.Messages.jid().Length)));

            // The purge removes the two unused families, the desk and the sofa, together with
            // their types such as "3 Seat".
            vm.ProjectAuditVM.PurgeUnusedCommand.Execute(null);
            var families = new FilteredElementCollector(model.Doc).OfClass(typeof(Family)).Select(f => f.Name).Order();
            Assert.Equal(new[] { "Door-Single", "LMP-01", "My Chair" }, families);
            Assert.DoesNotContain(new FilteredElementCollector(model.Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>(), s => s.Name == "3 Seat");

            // Selecting a row both selects and shows all of that family's placed instances.
            vm.ProjectAuditVM.SelectInRevitCommand.Execute(Row(vm, "Door-Single"));
            var doors = new FilteredElementCollector(model.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(i => i.Symbol.Family.Name == "Door-Single").Select(i => i.Id).ToList();
            Assert.Equal(doors, model.App.ActiveUIDocument.Selection.GetElementIds());
            Assert.Equal(doors, model.App.ActiveUIDocument.ShownElementIds);

            // Passing just a name for a family with no instances leaves the selection alone and
            // sets a status message built around that name.
            vm.ProjectAuditVM.SelectInRevitCommand.Execute("Sofa Lounge");
            Assert.Equal(Resources2.Messages.jig() + "Sofa Lounge" + Resources2.Messages.jih(), vm.StatusMessage);
        }
    }
}
