/*
 * Registers a Revit add-in that checks the licence environment, starts background licence and
 * update work, and then builds one ribbon tab of tool buttons. OnStartup runs in a fixed order:
 * licence checks, heartbeat, lease refresh, update checker, a document-open hook, the ribbon
 * panels and finally an optional local server. Most steps are wrapped in empty catches so Revit
 * keeps loading when they fail. The licence check, heartbeat start and panel creation are not
 * wrapped, so their exceptions end startup early. OnShutdown undoes the server, heartbeat and seat
 * work begun here, and IconFromResource supplies every button image from embedded resources.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Licensing;
using ScheduleExport;
using Resources2;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;

namespace RalroLix
{
    public class WallJoinApp : IExternalApplication
    {
        /// <summary>
        /// A static constructor runs before the first use of the type, so the resolver is set up
        /// before any member of this class runs.
        /// </summary>
        static WallJoinApp()
        {
            RalroLix.Helpers.AssemblyResolver.Initialize();
        }


        public Result OnStartup(UIControlledApplication a)
        {
            RalroLix.Helpers.AssemblyResolver.Initialize();
            // Not inside a try, so an exception here leaves OnStartup at once and no ribbon,
            // heartbeat or server is set up.
            LicenseGuard.VerifyEnvironment();

            // Also unguarded; its counterpart StopHeartbeat is called in OnShutdown.
            LicenseGuard.StartHeartbeat();

            // ── Lease refresh ──
            try
            {
                // Guarded separately so that a failed lease refresh still lets the update checker
                // and ribbon load.
                LicenseGuard.QueueLeaseRefresh();
            }
            catch { /* never crash on startup */ }

            // ── Update checker ──
            try
            {
                UpdateChecker.Initialize(a);
            }
            catch { /* never crash on startup */ }

            // Re-verify the environment on every document open.
            try
            {
                // The handler swallows its own exceptions, so a failed check never interrupts a
                // document that is opening.
                if (a != null && a.ControlledApplication != null)
                    a.ControlledApplication.DocumentOpened += (sender, e) =>
                    {
                        try { LicenseGuard.VerifyEnvironment(); } catch { }
                    };
            }
            catch { }

            // ── Ribbon UI ──
            string A = Messages.fpf();
            // Exceptions are ignored here, for example the ArgumentException Revit throws when a
            // tab of that name already exists, and the panels are still added to it.
            try
            {
                a.CreateRibbonTab(A);
            }
            catch { }

            // Unlike the tab, panel creation is not guarded, so a failure here ends OnStartup
            // before any button exists.
            RibbonPanel br = a.CreateRibbonPanel(A, Messages.fpg());
            // Every PushButtonData takes this path as its assembly, so Revit loads each command
            // class, named by the fourth argument, from this same DLL.
            string s = Assembly.GetExecutingAssembly().Location;

            // Arguments are the internal button name, the visible text, the assembly path and the
            // command class; a missing icon resource leaves Image or LargeImage null instead of
            // failing.
            var btn1 = new PushButtonData(Messages.fph(), Messages.fpi(), s, Messages.fpj())
            {
                ToolTip = Messages.fpk(),
                LargeImage = IconFromResource(Messages.fpl()),
                Image = IconFromResource(Messages.fpm()),
            };
            br.AddItem(btn1);

            var btn2 = new PushButtonData(Messages.fpn(), Messages.fpo(), s, Messages.fpp())
            {
                ToolTip = Messages.fpq(),
                LargeImage = IconFromResource(Messages.fpr()),
                Image = IconFromResource(Messages.fps()),
            };
            br.AddItem(btn2);

            var btn3 = new PushButtonData(Messages.fpt(), Messages.fpu(), s, Messages.fpv())
            {
                ToolTip = Messages.fpw(),
                LargeImage = IconFromResource(Messages.fpx()),
                Image = IconFromResource(Messages.fpy()),
            };
            br.AddItem(btn3);

            var btn4 = new PushButtonData(Messages.fpz(), Messages.fqa(), s, Messages.fqb())
            {
                ToolTip = Messages.fqc(),
                LargeImage = IconFromResource(Messages.fqd()),
                Image = IconFromResource(Messages.fqe()),
            };
            br.AddItem(btn4);

            var btn5 = new PushButtonData(Messages.fqf(), Messages.fqg(), s, Messages.fqh())
            {
                ToolTip = Messages.fqi(),
                LargeImage = IconFromResource(Messages.fqj()),
                Image = IconFromResource(Messages.fqk()),
            };
            br.AddItem(btn5);

            // A second panel on the same tab, filled the same way as the first.
            RibbonPanel bs = a.CreateRibbonPanel(A, Messages.fql());

            var btn6 = new PushButtonData(Messages.fqm(), Messages.fqn(), s, Messages.fqo())
            {
                ToolTip = Messages.fqp(),
                LargeImage = IconFromResource(Messages.fqq()),
                Image = IconFromResource(Messages.fqr()),
            };
            bs.AddItem(btn6);

            var btn7 = new PushButtonData(Messages.fqs(), Messages.fqt(), s, Messages.fqu())
            {
                ToolTip = Messages.fqv(),
                LargeImage = IconFromResource(Messages.fqw()),
                Image = IconFromResource(Messages.fqx()),
            };
            bs.AddItem(btn7);

            var btn8 = new PushButtonData(Messages.fqy(), Messages.fqz(), s, Messages.fra())
            {
                ToolTip = Messages.frb(),
                LargeImage = IconFromResource(Messages.frc()),
                Image = IconFromResource(Messages.frd()),
            };
            bs.AddItem(btn8);

            var btn9 = new PushButtonData(Messages.fre(), Messages.frf(), s, Messages.frg())
            {
                ToolTip = Messages.frh(),
                LargeImage = IconFromResource(Messages.fri()),
                Image = IconFromResource(Messages.frj()),
            };
            bs.AddItem(btn9);

            var btn10 = new PushButtonData(Messages.frk(), Messages.frl(), s, Messages.frm())
            {
                ToolTip = Messages.frn(),
                LargeImage = IconFromResource(Messages.fro()),
                Image = IconFromResource(Messages.frp()),
            };
            bs.AddItem(btn10);

            var btn11 = new PushButtonData(Messages.frq(), Messages.frr(), s, Messages.frs())
            {
                ToolTip = Messages.frt(),
                LargeImage = IconFromResource(Messages.fru()),
                Image = IconFromResource(Messages.frv()),
            };
            bs.AddItem(btn11);

            // Each of these builders is given the same tab name and assembly path and adds its own
            // panels, placed after the two panels above and before the final one below.
            App.FamilyAnalysis.FamilyAnalysisRibbon.AddPanel(a, A, s);
            DimensionTools.RibbonPanelBuilder.AddRibbonButtons(a, A, s);
            App.FamilyAnalysis.RibbonPanelBuilder.AddPanelWithButton(a, A, s);
            RibbonBuilder.BuildRibbonPanel(a, A, s);
            ScheduleExportRibbon.AddPanel(a, A, s);

            // The last panel holds the About and authorisation buttons.
            RibbonPanel bt = a.CreateRibbonPanel(A, Messages.frw());

            var btnAbout = new PushButtonData(Messages.frx(), Messages.fry(), s, Messages.frz())
            {
                ToolTip = Messages.fsa(),
                LargeImage = IconFromResource(Messages.fsb()),
                Image = IconFromResource(Messages.fsc()),
            };
            bt.AddItem(btnAbout);

            var btnAuth = new PushButtonData(Messages.fsd(), Messages.fse(), s, Messages.fsf())
            {
                ToolTip = Messages.fsg(),
                LargeImage = IconFromResource(Messages.fsh()),
                Image = IconFromResource(Messages.fsi()),
            };
            bt.AddItem(btnAuth);

            // Start the local server if auto-start is enabled and the license is valid
            try
            {
                // Runs during startup and whether or not auto-start is on, so the event exists
                // before any server request needs it.
                ExternalEventDispatcher.EnsureEventCreated();
                // The && short-circuits, so ValidateLicense is only called when auto-start is
                // enabled.
                if (McpClientSetup.GetAutoStart() && LicenseGuard.ValidateLicense())
                {
                    int port = McpClientSetup.GetPort();
                    McpHttpServer.Instance.Start(port);
                }
            }
            catch { }

            // Reached whenever none of the unguarded steps threw; the failures swallowed above do
            // not change this result.
            return Result.Succeeded;
        }
        /// <summary>
        /// Only the server stop is guarded; if StopHeartbeat throws, ReleaseFloatingSeat is never
        /// reached.
        /// </summary>
        public Result OnShutdown(UIControlledApplication a)
        {
            // Stop the local server.
            try { McpHttpServer.Instance.Stop2(); } catch { }

            // Stop the license heartbeat.
            LicenseGuard.StopHeartbeat();

            // Release the floating license seat.
            LicenseGuard.ReleaseFloatingSeat();
            return Result.Succeeded;
        }

        /// <summary>
        /// Looks up resourcePath as a manifest resource name in this assembly and returns null when
        /// it is absent or cannot be decoded. BitmapCacheOption.OnLoad decodes the whole image at
        /// EndInit, so the bitmap never needs the stream again later.
        /// </summary>
        private BitmapImage? IconFromResource(string resourcePath)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream(resourcePath);
                if (stream == null)
                    return null;

                var bi = new BitmapImage();
                bi.BeginInit();
                bi.StreamSource = stream;
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                return bi;
            }
            catch { return null; }
        }
    }
}
