/*
 * Tests the publish wizard's view model, built the way PublishCommand builds it with an external
 * event and its handler. One test checks profile selection and deletion against stored profiles.
 * The other fills the sheet and view lists from the collector's catalog by hand, then selects a
 * saved set. The collection attribute puts these tests in one xUnit collection, so they do not run
 * in parallel with other tests that share stored profiles.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using RalroLix.Publish.Models;
using RalroLix.Publish.Services;
using RalroLix.Publish.ViewModels;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Publish
{
    /// <summary>
    /// The wizard's view model as PublishCommand builds it. Its data callback runs on the WPF
    /// dispatcher, which these tests lack, so a test hands it the catalog as that callback would.
    /// </summary>
    [Collection("PublishProfiles")]
    public class PublishViewModelTests
    {
        private static PublishViewModel NewViewModel()
        {
            // The event is disposed as soon as the view model holds it. Neither test raises it.
            var handler = new ExportEventHandler();
            var externalEvent = ExternalEvent.Create(handler);
            var vm = new PublishViewModel(externalEvent, handler);
            externalEvent.Dispose();
            return vm;
        }

        [Fact]
        public void Selecting_a_profile_loads_its_formats_and_deleting_it_persists()
        {
            // The stored-profiles fixture is disposed at the end of the test.
            using var stored = new ProfileTests.StoredProfiles();
            var vm = NewViewModel();
            // A new view model starts on the custom profile.
            Assert.Equal("Custom Profile", vm.SelectedProfile.ProfileName);

            // The third profile turns PDF off, turns DWG and IFC on, and opens the IFC tab.
            vm.SelectedProfile = vm.Profiles[2];
            Assert.Equal((false, true, true, "IFC"), (vm.IsPdfSelected, vm.IsDwgSelected, vm.IsIfcSelected, vm.ActiveFormatTab));
            // The view model edits its own settings object, not the one that belongs to the stored
            // profile.
            Assert.NotSame(vm.Profiles[2].FormatSettings, vm.FormatSettings);

            vm.DeleteProfileCommand.Execute(null);

            // After the deletion, the selection falls back to the custom profile and storage keeps
            // two profiles.
            Assert.Equal("Custom Profile", vm.SelectedProfile.ProfileName);
            Assert.True(vm.IsPdfSelected);
            Assert.Equal(2, ProfileStorage.LoadProfiles().Count);
        }

        [Fact]
        public void Selecting_a_saved_set_checks_exactly_its_items()
        {
            using var stored = new ProfileTests.StoredProfiles();
            var m = new PublishModel();
            var vm = NewViewModel();
            // The catalog is built with the view model's own naming rule, so each item's
            // CustomFileName matches what the wizard would show.
            var catalog = SheetViewCollectorService.CollectSheetViewCatalog(m.Doc, vm.NamingRule);
            foreach (var s in catalog.Sheets) vm.AllSheets.Add(s);
            foreach (var v in catalog.Views) vm.AllViews.Add(v);
            // The set-to-items map is a private field that the dispatcher callback fills.
            // Reflection stands in for that callback here.
            typeof(PublishViewModel).GetField("_viewSheetSetMap", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(vm, catalog.ViewSheetSetMap);
            // A sheet outside the set is checked first, so the assertion shows that choosing a set
            // clears earlier selections.
            vm.AllSheets[2].IsSelected = true;

            vm.SelectedViewSheetSet = "Issue 1";

            // Sheet file names take the form "number - name" and view file names are the view
            // name. Only A101 and Level 1 stay checked.
            Assert.Equal(new[] { "A101 - Ground Floor", "Level 1" }, vm.AllSheets.Concat(vm.AllViews).Where(i => i.IsSelected).Select(i => i.CustomFileName));
            Assert.Equal("1 sheets and 1 views selected. Total: 2", vm.SelectionSummaryText);
            Assert.Equal("Selected 2 items from set 'Issue 1'.", vm.NotificationMessage);
        }
    }
}
