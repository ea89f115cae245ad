/*
 * Keeps at most one dimensioning window and sends both the interior and the exterior commands to
 * it, selecting tab 0 or 1. Every open request first goes through the licence gate. After that,
 * either a new window is built or the existing one is refreshed and brought forward. The window
 * and both view models sit in static fields that the window's Closed handler resets, so the next
 * request builds them anew.
 */
using System.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

using RalroLix.Dimensions.Interior;
using RalroLix.Dimensions.Exterior;
using RalroLix.Dimensions.Views;

namespace RalroLix.Dimensions.Helpers
{
    public static class DimensionsWindowManager
    {
        /// <summary>
        /// These fields are non-null only while a window exists, and the Closed handler sets them
        /// back to null.
        /// </summary>
        private static DimensionsWindow _dimensionsWindow = null;
        private static RalroLix.Dimensions.Interior.InteriorDimensionsViewModel _interiorVM = null;
        private static RalroLix.Dimensions.Exterior.ExteriorDimensionsViewModel _exteriorVM = null;

        public static void ShowInteriorDimensionsWindow(UIDocument uiDoc)
        {
            OpenOrActivate(uiDoc, 0);
        }

        public static void ShowExteriorDimensionsWindow(UIDocument uiDoc)
        {
            OpenOrActivate(uiDoc, 1);
        }

        /// <summary>
        /// The licence gate runs on every call, even when the window is already open. If activation
        /// is not completed, the method returns before uiDoc is checked.
        /// </summary>
        private static void OpenOrActivate(UIDocument uiDoc, int targetTabIndex)
        {
            // ============================================================
            // [سرشماره] دروازه لایسنس — قبل از نمایش پنجره ابعادگذاری
            // اگر لایسنس معتبر نباشد، پنجره فعال‌سازی نمایش داده می‌شود
            // ============================================================
            if (!Licensing.LicenseGuard.ValidateLicense())
            {
                var lw = new LicenseWindow();
                lw.ShowDialog();
                if (!lw.IsActivated)
                {
                    return; // کاربر لایسنس را فعال نکرده — پنجره ابعادگذاری باز نمی‌شود
                }
            }

            if (uiDoc == null || uiDoc.Document == null) return;
            // A window that is not loaded is treated the same as no window and is replaced.
            if (_dimensionsWindow == null || !_dimensionsWindow.IsLoaded)
            {
                // One handler and one ExternalEvent are shared by both view models. A modeless
                // window needs the ExternalEvent to run its work in Revit's API context.
                DimensionTools.DimensionAnalysisHandler exEventHandler = new DimensionTools.DimensionAnalysisHandler();
                ExternalEvent exEvent = ExternalEvent.Create(exEventHandler);

                _interiorVM = new RalroLix.Dimensions.Interior.InteriorDimensionsViewModel(uiDoc.Document, exEvent, exEventHandler);
                _exteriorVM = new RalroLix.Dimensions.Exterior.ExteriorDimensionsViewModel(uiDoc.Document, exEvent, exEventHandler);

                _dimensionsWindow = new DimensionsWindow(_interiorVM, _exteriorVM);
                // Clearing the statics on close makes the next request build a fresh window and
                // fresh view models.
                _dimensionsWindow.Closed += (s, e) =>
                {
                    _dimensionsWindow = null;
                    _interiorVM = null;
                    _exteriorVM = null;
                };

                _dimensionsWindow.SelectTab(targetTabIndex);
                _dimensionsWindow.Show();
            }
            else
            {
                // Reloading lets the existing window pick up the document passed in on this call.
                _interiorVM?.LoadInitialData(uiDoc.Document);
                _exteriorVM?.LoadInitialData(uiDoc.Document);
                
                _dimensionsWindow.SelectTab(targetTabIndex);
                
                // A minimized window is restored first so that Activate brings it into view.
                if (_dimensionsWindow.WindowState == System.Windows.WindowState.Minimized)
                {
                    _dimensionsWindow.WindowState = System.Windows.WindowState.Normal;
                }
                _dimensionsWindow.Focus();
                _dimensionsWindow.Activate();
            }
        }
    }
    
}
