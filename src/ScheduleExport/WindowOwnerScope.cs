/*
 * Lets the modeless Smart Match palette step aside while Revit picks: Revit's main window is
 * brought to the front so the pick goes to the model, and for a box selection the palette is
 * hidden so it does not cover the drag. Dispose shows the palette again.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace ScheduleExport
{
    public sealed class WindowOwnerScope : IDisposable
    {
        /// <summary>
        /// The open palette, set by the command that shows it and cleared when it closes.
        /// </summary>
        public static Window Palette { get; set; }

        private readonly Window _hiddenPalette;

        public WindowOwnerScope(IntPtr mainWindowHandle, bool boxSelection)
        {
            if (boxSelection && Palette != null && Palette.IsVisible)
            {
                _hiddenPalette = Palette;
                _hiddenPalette.Hide();
            }

            if (mainWindowHandle != IntPtr.Zero)
                SetForegroundWindow(mainWindowHandle);
        }

        public void Dispose()
        {
            _hiddenPalette?.Show();
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
