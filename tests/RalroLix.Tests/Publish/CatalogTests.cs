/*
 * Tests the Publish catalog built from PublishModel's document. SheetViewCollectorService lists
 * sheets and printable views, naming each through a NamingRuleConfig and caching their parameters,
 * and lists the saved view/sheet sets. PaperSizeDetector reads size and orientation from title
 * blocks. ExportEventHandler saves checked items as a set that the catalog then reads back.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Publish.Models;
using RalroLix.Publish.Services;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Publish
{
    public class CatalogTests
    {
        [Fact]
        public void Catalog_lists_sheets_printable_views_sets_parameters_and_file_names()
        {
            var m = new PublishModel();

            // The default rule yields "number - name" for sheets.
            var catalog = SheetViewCollectorService.CollectSheetViewCatalog(m.Doc, NamingRuleConfig.CreateDefault());

            Assert.Equal(new[] { "A101 - Ground Floor", "A102 - Sections", "A103 - Details" }, catalog.Sheets.Select(s => s.CustomFileName));
            var a101 = catalog.Sheets[0];
            // These fields come from the sheet's title block and its parameters, and are read once
            // when the catalog is built.
            Assert.Equal(("A1", "Landscape", "B", "P-7"), (a101.DetectedPaperSize, a101.DetectedOrientation, a101.CurrentRevision, a101.ProjectNumber));
            Assert.Equal("JD", a101.ParameterCache["Drawn By"]);
            // Views keep their own names, including braces, and the template and non-printable
            // views are not listed.
            Assert.Equal(new[] { "Level 1", "{3D}" }, catalog.Views.Select(v => v.CustomFileName));
            Assert.Equal(new[] { "Issue 1" }, catalog.ViewSheetSetNames);
            // The map's keys ignore case: "issue 1" finds the set whose name is listed as "Issue
            // 1". Ids are stored as ints.
            Assert.Equal(new[] { (int)m.A101.Id.Value, (int)m.Level1.Id.Value }, catalog.ViewSheetSetMap["issue 1"]);
            Assert.Contains("Drawn By", catalog.AvailableParameters);
            Assert.Equal("Tower", catalog.ProjectName);

            // A parameter token reads the sheet's own parameter.
            var rule = new NamingRuleConfig { Tokens = { new NamingToken(NamingTokenType.SheetNumber, "", ""), new NamingToken(NamingTokenType.Separator, "", "_"), new NamingToken(NamingTokenType.CustomParameter, "", "") { ParameterName = "Drawn By" } } };
            Assert.Equal("A101_JD", SheetViewCollectorService.CollectSheetViewCatalog(m.Doc, rule).Sheets[0].CustomFileName);
        }

        [Fact]
        public void Paper_size_and_orientation_come_from_the_title_block()
        {
            var m = new PublishModel();

            var a1 = PaperSizeDetector.DetectSheetPaper(m.Doc, m.A101);
            var a3 = PaperSizeDetector.DetectSheetPaper(m.Doc, m.A102);
            var odd = PaperSizeDetector.DetectSheetPaper(m.Doc, m.A103);
            // A sheet with no title block at all falls back to A1 landscape.
            var bare = PaperSizeDetector.DetectSheetPaper(m.Doc, m.Doc.AddElement(new ViewSheet { SheetNumber = "X1" }));

            Assert.Equal(("A1", "Landscape", 841.0), (a1.PaperSize, a1.Orientation, a1.WidthMm));
            Assert.Equal(("A3", "Portrait", 420.0), (a3.PaperSize, a3.Orientation, a3.HeightMm));
            // A size matching no standard sheet is reported as width x height in mm.
            Assert.Equal(("1000x700mm", "Landscape"), (odd.PaperSize, odd.Orientation));
            Assert.Equal(("A1", "Landscape"), (bare.PaperSize, bare.Orientation));
            // 410 by 600 mm, taller than wide, still counts as A2 portrait, so a near-standard
            // size is accepted without being exact.
            Assert.Equal(("A2", "Portrait"), (PaperSizeDetector.DetectPaperSizeFromMm(410, 600).PaperSize, PaperSizeDetector.DetectPaperSizeFromMm(410, 600).Orientation));
        }

        [Fact]
        public void Checked_items_are_saved_as_a_set_that_can_be_selected_again()
        {
            var m = new PublishModel();
            var handler = new ExportEventHandler();
            var results = new List<bool>();

            // Every handler field is set before Execute, because Execute acts on whatever
            // PendingAction and data are pending at that moment.
            void Save(string name, params Element[] items)
            {
                // The wizard names this request SaveViewSheetSet.
                handler.PendingAction = ExportActionKind.SaveViewSheetSet;
                handler.SetNameToSave = name;
                handler.SetElementIdsToSave = items.Select(e => (int)e.Id.Value).ToList();
                handler.OnSetSaved = results.Add;
                handler.Execute(new UIApplication(m.Doc));
            }

            Save("Issue 2", m.A102, m.Model3D);
            Save("ISSUE 1", m.A103);                    // replaces the views of "Issue 1"

            // Each save reports success through OnSetSaved.
            Assert.Equal(new[] { true, true }, results);
            // Execute clears the pending action after running, so a later Execute does nothing
            // until a new request is set.
            Assert.Equal(ExportActionKind.None, handler.PendingAction);
            var catalog = SheetViewCollectorService.CollectSheetViewCatalog(m.Doc, NamingRuleConfig.CreateDefault());
            // Saving "ISSUE 1" replaces the existing set in place and keeps its name as "Issue 1".
            // Names are listed in order.
            Assert.Equal(new[] { "Issue 1", "Issue 2" }, catalog.ViewSheetSetNames);
            Assert.Equal(new[] { (int)m.A103.Id.Value }, catalog.ViewSheetSetMap["Issue 1"]);
            // GetSheetSetViewIds also matches the set name without regard to case.
            Assert.Equal(new[] { (int)m.A102.Id.Value, (int)m.Model3D.Id.Value }, SheetViewCollectorService.GetSheetSetViewIds(m.Doc, "issue 2"));
        }
    }
}
