/*
 * Puts one push button on a named Revit ribbon tab, creating the plug-in's panel there or reusing
 * it if it already exists. The button gets large and small icons read from resources embedded in
 * this assembly. The button is bound to assemblyPath and a class name from Resources2.Messages,
 * which Revit invokes when the button is clicked.
 */
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace App.FamilyAnalysis
{
    /// <summary>
    /// Helper class to add a dedicated Family Manager panel
    /// to the Revit Ribbon UI.
    /// </summary>
    public static class RibbonPanelBuilder
    {
        /// <summary>
        /// Creates or fetches the panel on the given Ribbon tab and installs the launch button.
        /// </summary>
        public static RibbonPanel AddPanelWithButton(UIControlledApplication uiApp, string tabName, string assemblyPath)
        {
            // A null application returns null without touching the ribbon.
            if (uiApp == null) return null;

            // Attempt to create or fetch the target panel
            RibbonPanel ribbonPanel = null;
            try
            {
                // CreateRibbonPanel throws when a panel with this name already exists on the tab.
                // The catch then looks the panel up by name.
                ribbonPanel = uiApp.CreateRibbonPanel(tabName, Resources2.Messages.jij());
            }
            catch
            {
                // Panel might already exist; retrieve it
                var existingPanels = uiApp.GetRibbonPanels(tabName);
                foreach (var p in existingPanels)
                {
                    if (p.Name == Resources2.Messages.jij())
                    {
                        ribbonPanel = p;
                        break;
                    }
                }
            }

            // Null here means the panel could be neither created nor found, and no button is
            // added.
            if (ribbonPanel == null) return null;

            // Create Pushbutton Button Data
            var buttonData = new PushButtonData(
                Resources2.Messages.jik(),
                Resources2.Messages.jil(),
                assemblyPath,
                Resources2.Messages.jim()
            )
            {
                ToolTip = Resources2.Messages.jin(),
                LargeImage = LoadEmbeddedBitmap(Resources2.Messages.jio()),
                Image = LoadEmbeddedBitmap(Resources2.Messages.jip())
            };

            // The icons may be null when a resource is missing, and the button is still added
            // without them.
            ribbonPanel.AddItem(buttonData);
            return ribbonPanel;
        }

        internal static BitmapImage LoadEmbeddedBitmap(string resourcePath)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
                {
                    // A missing manifest resource gives a null stream, which becomes a null image
                    // rather than an exception.
                    if (stream == null) return null;

                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = stream;
                    // OnLoad makes EndInit read the whole stream now. Without it, the image would
                    // try to read from a stream the using block has already disposed.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    return image;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
