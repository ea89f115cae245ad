/*
 * Tests SheetExportService. The public publish path refuses without a licence: the request
 * completes but writes nothing. The per-format private static steps are then invoked by
 * reflection, and each one writes a single file into a temp folder unique to this test class. The
 * tests read that file's text to check that the wizard settings and sheet data reached it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalroLix.Publish.Models;
using RalroLix.Publish.Services;
using ScheduleExport;
using Xunit;

namespace RalroLix.Tests.Publish
{
    public class ExportTests
    {
        /// <summary>
        /// The GUID makes the folder unique per run, and all tests in this class write into it.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "ralrolix-publish-" + Guid.NewGuid().ToString("N"));

        /// <summary>The per-format steps of ExportSheets, which runs them only behind the licence.</summary>
        private static object Step(string name, params object[] args)
        {
            // The step is looked up by name as a non-public static method.
            // TargetInvocationException is unwrapped so a failing step surfaces its own exception
            // to the test.
            try { return typeof(SheetExportService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        private static string Written(string file) => File.ReadAllText(Path.Combine(Folder, file));

        [Fact]
        public void Publish_request_is_refused_without_a_licence()
        {
            var m = new PublishModel();
            var items = SheetViewCollectorService.CollectSheetViewCatalog(m.Doc, NamingRuleConfig.CreateDefault()).Sheets;
            string output = Path.Combine(Folder, "refused");
            bool completed = false;
            // A full publish request covering three formats, given as flags combined with |.
            var handler = new ExportEventHandler
            {
                PendingAction = ExportActionKind.Publish,   // the wizard's name for the export request
                ItemsToExport = items,
                SelectedFormats = ExportFormatType.PDF | ExportFormatType.DWG | ExportFormatType.XML,
                FormatSettings = new ExportFormatSettings(),
                OutputDirectory = output,
                OnExportCompleted = () => completed = true
            };

            handler.Execute(new UIApplication(m.Doc));

            // Even when refused, the completion callback runs. The output folder is never created
            // and no item receives a progress status.
            Assert.True(completed);
            Assert.False(Directory.Exists(output));
            Assert.All(items, i => Assert.Null(i.ProgressStatus));
        }

        [Fact]
        public void Pdf_options_follow_the_sheet_paper_and_the_wizard_settings()
        {
            var m = new PublishModel();
            var sheets = SheetViewCollectorService.CollectSheetViewCatalog(m.Doc, NamingRuleConfig.CreateDefault()).Sheets;
            // The wizard's display strings are translated into options; for example "Gray Scale"
            // becomes ColorDepth=GrayScale below.
            var settings = new ExportFormatSettings { PdfRasterQuality = "Low", PdfColors = "Gray Scale", PdfZoomPercent = 80 };

            // Only A101, landscape, and A102, portrait, are exported, and each PDF is named from
            // its CustomFileName.
            foreach (var sheet in sheets.Take(2))
                Step("ExecutePdfExport", m.Doc, sheet, new ElementId(sheet.Id), Folder, sheet.CustomFileName, settings);

            string portrait = Written("A102 - Sections.pdf");
            Assert.Contains("View: Sections", portrait);
            Assert.Contains("PaperOrientation=Portrait", portrait);
            Assert.Contains("RasterQuality=Low", portrait);
            Assert.Contains("ColorDepth=GrayScale", portrait);
            Assert.Contains("ZoomPercentage=80", portrait);
            Assert.Contains("PaperOrientation=Landscape", Written("A101 - Ground Floor.pdf"));
        }

        [Fact]
        public void Dwg_dwf_ifc_image_and_xml_steps_write_one_file_each_from_the_settings()
        {
            var m = new PublishModel();
            var sheet = SheetViewCollectorService.CollectSheetViewCatalog(m.Doc, NamingRuleConfig.CreateDefault()).Sheets[0];
            var ids = new List<ElementId> { m.A101.Id };
            var s = new ExportFormatSettings
            {
                DwgVersion = "2013/2014/2015/2016/2017", DwfFormat = "DWFx", DwfImageFormat = "Lossless", IfcExportBaseQuantities = true,
                XmlParameterMappings = { new XmlParameterMapping("Drawn By", "Drawn By", "-"), new XmlParameterMapping("Checked By", "Checker", "nobody") }
            };

            Step("ExecuteDwgExport", m.Doc, ids, Folder, "A101", s);
            Step("ExecuteDwfExport", m.Doc, ids, Folder, "A101", s);
            Step("ExecuteIfcExport", m.Doc, m.Level1.Id, Folder, "L1", s);
            // The image step returns the written path and gives the file a .png extension.
            var image = (string)Step("ExecuteImgExport", m.Doc, m.Model3D.Id, Folder, "3D", s);
            Step("ExecuteXmlExport", m.Doc, sheet, m.A101.Id, Folder, "A101", s);

            Assert.Contains("FileVersion=R2013", Written("A101.dwg"));
            Assert.Contains("ImageFormat=Lossless", Written("A101.dwfx"));
            // The IFC export is filtered to the Level 1 view's id.
            Assert.Contains("FilterViewId=" + m.Level1.Id.Value, Written("L1.ifc"));
            Assert.Contains("ExportBaseQuantities=True", Written("L1.ifc"));
            Assert.Equal(Path.Combine(Folder, "3D.png"), image);
            Assert.True(File.Exists(image));
            string xml = Written("A101.xml");
            // The space in the element name becomes "_". The name attribute keeps the parameter
            // name.
            Assert.Contains("<Drawn_By name=\"Drawn By\">JD</Drawn_By>", xml);
            // The sheet has no Checked By value, so the mapping's fallback "nobody" is written.
            Assert.Contains("<Checker name=\"Checked By\">nobody</Checker>", xml);
        }
    }
}
