/*
 * Checks the add-in's entry point and ribbon. WallJoinApp must start up and shut down with
 * Succeeded, build its tab with eight panels in a fixed order, and leave the ScheduleExport server
 * stopped. The .addin manifest must name this assembly and an IExternalApplication class. Three
 * ribbon builders, run on a fresh tab, must create push buttons whose class names all resolve to
 * IExternalCommand types in the add-in assembly.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using Xunit;

namespace RalroLix.Tests.Start
{
    public class StartTests
    {
        /// <summary>
        /// The add-in assembly, found from WallJoinApp's own type, against which the manifest and
        /// button class names are resolved.
        /// </summary>
        private static readonly Assembly AddIn = typeof(RalroLix.WallJoinApp).Assembly;

        [Fact]
        public void AddInStartsAndStopsWithTheLicenceRefusing()
        {
            var app = new UIControlledApplication();
            var addIn = new RalroLix.WallJoinApp();

            // Startup is expected to succeed even though the licence refuses, and the ribbon it
            // built is then read back from app.
            Assert.Equal(Result.Succeeded, addIn.OnStartup(app));

            // The tab name is read from the message resources rather than written as a literal, so
            // the test follows whatever text the resource yields.
            string tab = Resources2.Messages.fpf();
            Assert.Contains(tab, app.Tabs);
            var panels = app.GetRibbonPanels(tab).Select(p => p.Name).ToList();
            // Assert.Equal compares the two sequences element by element, so a panel added in a
            // different order fails here just like a missing panel.
            Assert.Equal(new[]
            {
                Resources2.Messages.fpg(), Resources2.Messages.fql(), "Lintels", Resources2.Messages.Lib_RB_Tab01,
                Resources2.Messages.jij(), "Walls & Modify", "Publish", Resources2.Messages.frw(),
            }, panels);
            // Startup must not leave the server running.
            Assert.False(ScheduleExport.McpHttpServer.Instance.IsRunning);

            Assert.Equal(Result.Succeeded, addIn.OnShutdown(app));
        }

        [Fact]
        public void ManifestNamesTheAddInsApplicationClass()
        {
            // The manifest is read from the test output directory, so the build must copy
            // RalroLix.addin next to the test binaries.
            var manifest = System.Xml.Linq.XDocument.Load(Path.Combine(AppContext.BaseDirectory, "RalroLix.addin"));
            var addIn = manifest.Root.Element("AddIn");
            Assert.Equal("Application", (string)addIn.Attribute("Type"));
            // The Assembly element must hold the bare file name, not a path.
            Assert.Equal(Path.GetFileName(AddIn.Location), (string)addIn.Element("Assembly"));
            // Assembly.GetType returns null for an unknown name and IsAssignableFrom(null) is
            // false, so a misspelt FullClassName fails this assertion.
            Assert.True(typeof(IExternalApplication).IsAssignableFrom(AddIn.GetType((string)addIn.Element("FullClassName"))));
        }

        [Fact]
        public void ReadableRibbonBuildersNameTheirCommands()
        {
            var app = new UIControlledApplication();
            // The tab must exist before the builders add panels to it.
            app.CreateRibbonTab("T");
            App.FamilyAnalysis.FamilyAnalysisRibbon.AddPanel(app, "T", "RalroLix.dll");
            RalroLix.RibbonBuilder.BuildRibbonPanel(app, "T", "RalroLix.dll");
            ScheduleExport.ScheduleExportRibbon.AddPanel(app, "T", "RalroLix.dll");

            // Panels are listed in the order the three builders ran.
            Assert.Equal(new[] { "Lintels", "Walls & Modify", "Publish" }, app.GetRibbonPanels("T").Select(p => p.Name));
            var buttons = app.GetRibbonPanels("T").SelectMany(p => p.GetItems()).OfType<PushButton>().ToList();
            // Distinct counts a class once even if several buttons share it.
            Assert.Equal(14, buttons.Select(b => b.ClassName).Distinct().Count());
            foreach (var button in buttons)
            {
                Assert.Equal("RalroLix.dll", button.AssemblyName);
                Type type = AddIn.GetType(button.ClassName);
                // The class name is the failure message, so a bad button is named in the output.
                Assert.True(type != null && typeof(IExternalCommand).IsAssignableFrom(type), button.ClassName);
            }
        }
    }
}
