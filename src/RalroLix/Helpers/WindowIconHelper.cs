/*
 * Loads an icon image from the assembly's embedded resources once, keeps it frozen, and sets it on
 * WPF windows that have no icon. The first call tries two resource names, decodes the first stream
 * found and keeps the bitmap for all later calls. Any failure is swallowed and the window is left
 * unchanged.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RalroLix.Helpers
{
    /// <summary>
    /// Sets the embedded RalroLix icon on a WPF window that has no icon yet.
    /// Usage: WindowIconHelper.ApplyIcon(this);
    /// </summary>
    public static class WindowIconHelper
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Stays null when neither resource exists, so each later call tries the lookup again.
        /// </summary>
        private static BitmapImage _cached;
        public static void ApplyIcon(Window window)
        {
            if (window == null) return;
            try
            {
                if (_cached == null)
                {
                    lock (_lock)
                    {
                        if (_cached == null)
                        {
                            var asm = Assembly.GetExecutingAssembly();
                            using (var stream = asm.GetManifestResourceStream(Resources2.Messages.fml())
                                ?? asm.GetManifestResourceStream(Resources2.Messages.fmm()))
                            {
                                if (stream != null)
                                {
                                    var bmp = new BitmapImage();
                                    bmp.BeginInit();
                                    bmp.StreamSource = stream;
                                    // OnLoad reads the whole image during EndInit, so the stream
                                    // can be disposed when the using block ends.
                                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                                    bmp.EndInit();
                                    // Freezing lets one bitmap be shared by windows on any thread.
                                    bmp.Freeze();
                                    _cached = bmp;
                                }
                            }
                        }
                    }
                }

                // An icon the window already has is never replaced.
                if (_cached != null && window.Icon == null)
                    window.Icon = _cached;
            }
            catch { }
        }
    }
}
