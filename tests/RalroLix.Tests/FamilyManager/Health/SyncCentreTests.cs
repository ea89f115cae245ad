/*
 * Drives the sync centre through FamilyManagerViewModel. Scanned() empties the database and scans
 * a two-family library. Because it passes the project's Application, it also registers each
 * library file's category and types there, so a later sync can load them. It then builds three
 * project families: a door under another spelling, a chair with an extra shared parameter, and a
 * sofa with no library counterpart. Finally it runs ScanSyncCommand, with Revit actions invoked
 * synchronously on the model. The tests check grading and filtering, ignores that persist into
 * history and later scans, links made on the audit page, which candidates a batch sync takes, and
 * a fully applied sync.
 */
using App.FamilyAnalysis;
using Autodesk.Revit.DB;
using RalroLix.FamilyManager.Sync.Models;
using RalroLix.FamilyManager.Sync.ViewModels;
using RalroLix.FamilyManager.ViewModels;
using Xunit;

namespace RalroLix.Tests.FamilyManager.Health
{
    /// <summary>The sync centre from the Family Manager: scan, compatibility, ignore, history, and one sync applied in the project.</summary>
    [Collection(FamilyDatabaseCollection.Name)]
    public class SyncCentreTests
    {
        /// <summary>
        /// The fixture is shared across the database collection, whose tests run one after another.
        /// </summary>
        private readonly FamilyDatabase _db;
        public SyncCentreTests(FamilyDatabase db) { _db = db; }

        private (ProjectModel model, FamilyManagerViewModel vm) Scanned()
        {
            var repo = _db.Reset();
            var model = new ProjectModel();
            // Passing the Application makes ScanLibrary fill FamilyFiles, which the sync later
            // loads from.
            ProjectModel.ScanLibrary(repo, _db, model.Doc.Application,
                ("Door-Single", "Doors", "2025", new[] { ("750 x 2000", "750"), ("900 x 2100", "900") }),
                ("Chair-Office", "Furniture", "2024", new[] { ("Standard", "500") }));

            // Under another spelling, with the library's parameter: safe to replace.
            model.Family("Door_Single", "Doors", new[] { "750x2000", "900x2100" }, new[] { "Width" }, placedPerType: 2);
            // Has a shared parameter the library version lacks: to review.
            model.Family("Chair-Office", "Furniture", new[] { "Standard" }, new[] { "Width", "Shared Fire Code" }, placedPerType: 1);
            // The sofa has no library family and no instances; the scan marks it Orphaned.
            model.Family("Sofa Lounge", "Furniture", new[] { "3 Seat" });

            var vm = new FamilyManagerViewModel(action => action(model.App));
            vm.SyncCenterVM.ScanSyncCommand.Execute(null);
            return (model, vm);
        }

        private static FamilySyncCandidate Candidate(FamilyManagerViewModel vm, string name)
        {
            // Candidate() resets FilterMode to All as a side effect, so the lookup sees every
            // candidate. A test that relies on another filter must set it again afterwards, as the
            // OnlySafe check does.
            vm.SyncCenterVM.FilterMode = SyncFilterMode.All;
            return vm.SyncCenterVM.FilteredCandidates.Single(c => c.ProjectFamilyName == name);
        }

        [Fact]
        public void ScanGradesEachFamilyAgainstItsLibraryVersionAndIgnoringSticksAcrossScans()
        {
            var (_, vm) = Scanned();
            var sync = vm.SyncCenterVM;

            var door = Candidate(vm, "Door_Single");
            Assert.Equal(("Door-Single", SyncStatus.SafeToSync, CompatibilityLevel.Safe), (door.TargetFamilyName, door.Status, door.Compatibility.Level));
            // Types pair up across spelling differences such as "750x2000" and "750 x 2000".
            Assert.Equal(new[] { ("750x2000", "750 x 2000"), ("900x2100", "900 x 2100") }, door.Compatibility.TypeMappings.Select(m => (m.ProjectTypeName, m.TargetTypeName)));
            var chair = Candidate(vm, "Chair-Office");
            Assert.Equal((SyncStatus.NeedsReview, CompatibilityLevel.Review), (chair.Status, chair.Compatibility.Level));
            // Width exists in the library version and is preserved. The shared parameter would be
            // lost and is critical, which is what drops the chair to Review.
            Assert.Equal(new[] { ("Width", ParameterImpactType.Preserved, false), ("Shared Fire Code", ParameterImpactType.Lost, true) },
                chair.Compatibility.ParameterImpacts.Select(p => (p.ParameterName, p.ImpactType, p.IsCritical)));
            Assert.Equal(SyncStatus.Orphaned, Candidate(vm, "Sofa Lounge").Status);
            // The orphaned sofa is not counted as available: the door and the chair make 2.
            Assert.Equal((2, 1, 1), (sync.Summary.TotalAvailable, sync.Summary.TotalSafe, sync.Summary.TotalNeedsReview));
            sync.FilterMode = SyncFilterMode.OnlySafe;
            Assert.Equal(new[] { "Door_Single" }, sync.FilteredCandidates.Select(c => c.ProjectFamilyName));

            // Ignoring the chair writes a history record, which appears once history is shown.
            sync.IgnoreCandidateCommand.Execute(chair);
            sync.ToggleHistoryCommand.Execute(null);
            Assert.Equal("Chair-Office", sync.HistoryRecords.Single().SourceFamilyName);
            // The ignore is stored: after rescanning, the chair stays Ignored and only the door
            // counts as available.
            sync.ScanSyncCommand.Execute(null);

            Assert.Equal((SyncStatus.Ignored, true), (Candidate(vm, "Chair-Office").Status, Candidate(vm, "Chair-Office").IsIgnored));
            Assert.Equal((1, 1), (sync.Summary.TotalAvailable, sync.Summary.TotalIgnored));
        }

        [Fact]
        public void AFamilyLinkedOnTheAuditPageBecomesACandidateOfTheLibraryFamilyItWasLinkedTo()
        {
            var (_, vm) = Scanned();
            // The audit scan has to run first so AuditResult has a sofa row to link.
            vm.ProjectAuditVM.ScanProjectCommand.Execute(null);
            // A fresh repository reads the same database file, which is enough to find the library
            // chair.
            vm.BrowserVM.SelectedFamily = new FamilyRepository().GetAllFamilies().Single(f => f.FamilyName == "Chair-Office");
            vm.LinkToLibrary(vm.ProjectAuditVM.AuditResult.FamilyResults.Single(r => r.FamilyName == "Sofa Lounge"));

            // Syncing from the audit page rescans candidates and picks up the link, so the sofa
            // now targets the library chair.
            vm.ProjectAuditVM.SyncWithLibraryCommand.Execute(null);

            var sofa = Candidate(vm, "Sofa Lounge");
            Assert.Equal(("Chair-Office", SyncStatus.UpdateAvailable), (sofa.TargetFamilyName, sofa.Status));
        }

        [Fact]
        public void SyncAllSafeSendsOnlySelectedCandidatesThatAreNotIgnored()
        {
            string[] Families(ProjectModel model) => new FilteredElementCollector(model.Doc).OfClass(typeof(Family)).Select(f => f.Name).Order().ToArray();
            var (model, vm) = Scanned();
            var sync = vm.SyncCenterVM;
            sync.FilterMode = SyncFilterMode.All;
            // With no candidate selected, the batch sync changes nothing and "Door_Single"
            // remains.
            sync.BatchSafeSyncCommand.Execute(null);
            Assert.Contains("Door_Single", Families(model));
            // Selecting all safe candidates selects only the door. The chair needs review, so it
            // is left as it was.
            sync.ToggleSelectAllSafeCommand.Execute(null);
            sync.BatchSafeSyncCommand.Execute(null);
            Assert.Equal(new[] { "Chair-Office", "Door-Single", "Sofa Lounge" }, Families(model));

            (model, vm) = Scanned();
            // An ignore made after selection still removes the door from the batch.
            vm.SyncCenterVM.ToggleSelectAllSafeCommand.Execute(null);
            vm.SyncCenterVM.IgnoreCandidateCommand.Execute(Candidate(vm, "Door_Single"));
            vm.SyncCenterVM.BatchSafeSyncCommand.Execute(null);
            Assert.Contains("Door_Single", Families(model));
        }

        [Fact]
        public void ApplyingASyncReplacesTheProjectFamilyWithTheLibraryVersionAndRecordsIt()
        {
            var (model, vm) = Scanned();
            SyncReport report = null;
            // The review dialog applies at once and the report dialog captures its report, so the
            // whole sync runs inside ReviewCandidateCommand.
            vm.OnSyncReviewDialogRequested = review => review.ApplyCommand.Execute(null);
            vm.OnSyncReportDialogRequested = r => report = r;

            vm.SyncCenterVM.ReviewCandidateCommand.Execute(Candidate(vm, "Door_Single"));

            var families = new FilteredElementCollector(model.Doc).OfClass(typeof(Family)).Select(f => f.Name).Order();
            Assert.Equal(new[] { "Chair-Office", "Door-Single", "Sofa Lounge" }, families);
            var doors = new FilteredElementCollector(model.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(i => i.Symbol.Family.Name == "Door-Single");
            // All four door instances now use the library types that match their old ones, two per
            // type.
            Assert.Equal(new[] { "750 x 2000", "750 x 2000", "900 x 2100", "900 x 2100" }, doors.Select(i => i.Symbol.Name).Order());
            // The report counts 4 instances processed and verified, 2 types mapped, and 1
            // parameter (Width) preserved.
            Assert.Equal((SyncResult.Success, 4, 4, 2, 1), (report.Result, report.InstancesProcessed, report.InstancesVerified, report.TypesMappedCount, report.ParametersPreservedCount));
            Assert.Equal(SyncStatus.Applied, Candidate(vm, "Door_Single").Status);

            // LoadHistory rereads the records, so the applied sync shows up.
            vm.SyncCenterVM.LoadHistory();
            var record = vm.SyncCenterVM.HistoryRecords.Single();
            Assert.Equal(("Tower A", "Door_Single", "Door-Single", 4, SyncResult.Success), (record.ProjectName, record.SourceFamilyName, record.TargetFamilyName, record.InstancesAffected, record.Result));

            // After the sync, the project family carries the library name "Door-Single", and a
            // rescan finds it Synced.
            vm.SyncCenterVM.ScanSyncCommand.Execute(null);
            Assert.Equal(SyncStatus.Synced, Candidate(vm, "Door-Single").Status);
        }
    }
}
