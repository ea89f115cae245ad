/*
 * Small helpers of the Family Manager: plain texts used by the compare, duplicate and sync code (S),
 * texts by key for the duplicate service (LocalizationHelper), and the thumbnail bitmaps:
 * the Windows shell's thumbnail of a file, a category placeholder and saving a bitmap as PNG
 * (ThumbnailHelper).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalroLix.FamilyManager.Helpers
{
    /// <summary>Plain texts of the compare, duplicate and sync code.</summary>
    public static class S
    {
        public const string Common_Dash = "-";
        /// <summary>Empty: also the replacement that strips special characters from type names.</summary>
        public const string Common_None = "";
        public const string Common_Unknown = "Unknown";
        public const string RF_Compare_Match_Unchanged = "Unchanged";
        public const string RF_Compare_Match_Changed = "Changed";
        public const string RF_Compare_Extra_A_Extra_B = "Only in B";
        public const string RF_Compare_Missing_A_Missing_B = "Only in A";
        public const string RF_Dup_Reason_Same_Hash = "Identical file hash";
        public const string RF_Dup_Reason_Similar_Name = "Similar name";
        public const string RF_Dup_Reason_Same_Category = "Same category";
        public const string RF_Dup_Reason_Similar_Types = "Similar type count:";
        public const string RF_Dup_Reason_Similar_Size = "Similar file size";
        public const string RF_Types_Word = "types";
        public const string RF_Impact_Value_Preserved = "Value preserved";
        public const string RF_Impact_Data_Type = "Data type differs";
        public const string RF_Impact_Critical_Removed = "Critical parameter removed in the library version";
        public const string RF_Impact_Will_Be_Overwritten = "Value will be overwritten";
        public const string RF_Impact_New_Parameter = "New parameter in the library version";
        public const string RF_Impact_No_Param_Changes = "No parameter changes";
        public const string RF_Impact_Values_Preserved_Note = "All parameter values are preserved.";
        /// <summary>Characters that are not letters or digits.</summary>
        public const string RF_Regex_Special_Chars = @"[^\p{L}\p{N}]";
    }

    /// <summary>Texts by key; an unknown key returns itself.</summary>
    public static class LocalizationHelper
    {
        private const string Prefix = "RalroLix.FamilyManager.Duplicates.Service.";

        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            [Prefix + "Status.ReadingFamilies"] = "Reading families...",
            [Prefix + "Status.LoadingFingerprints"] = "Loading fingerprints",
            [Prefix + "Status.GeneratingCandidates"] = "Finding candidate pairs...",
            [Prefix + "Status.EvaluatingCandidates"] = "Comparing candidates",
            [Prefix + "Status.GroupingResults"] = "Grouping results...",
            [Prefix + "Status.Completed"] = "Completed:",
            [Prefix + "Error.InvalidGroupOrNotDuplicate"] = "The group is invalid or holds no duplicates.",
            [Prefix + "Error.NoPrimarySelected"] = "No primary family is selected.",
            [Prefix + "Error.NoGroupsAvailable"] = "No groups available.",
        };

        public static string T(string key)
        {
            return key != null && Texts.TryGetValue(key, out var text) ? text : key;
        }
    }

    /// <summary>A thumbnail image, held as its PNG bytes.</summary>
    public sealed class ThumbnailBitmap : IDisposable
    {
        public ThumbnailBitmap(BitmapSource source)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                PngBytes = stream.ToArray();
            }
        }

        public byte[] PngBytes { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>Thumbnail bitmaps for family files.</summary>
    public static class ThumbnailHelper
    {
        /// <summary>
        /// The Windows shell's thumbnail of a file (IShellItemImageFactory), or null when the shell
        /// gives none (no handler for the file type, or not on Windows).
        /// </summary>
        public static ThumbnailBitmap ExtractShellThumbnail(string filePath, int width, int height)
        {
            IntPtr hBitmap = IntPtr.Zero;
            try
            {
                Guid iid = typeof(IShellItemImageFactory).GUID;
                SHCreateItemFromParsingName(filePath, IntPtr.Zero, ref iid, out IShellItemImageFactory factory);
                // SIIGBF_THUMBNAILONLY (0x8): no icon in place of a missing thumbnail.
                if (factory == null || factory.GetImage(new NativeSize { Width = width, Height = height }, 0x8, out hBitmap) != 0 || hBitmap == IntPtr.Zero)
                    return null;
                var source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                return new ThumbnailBitmap(source);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (hBitmap != IntPtr.Zero) DeleteObject(hBitmap);
            }
        }

        public static void SaveBitmapToPng(ThumbnailBitmap bitmap, string path)
        {
            File.WriteAllBytes(path, bitmap.PngBytes);
        }

        /// <summary>A grey tile with the category's initial and the family and category names.</summary>
        public static ThumbnailBitmap GenerateCategoryPlaceholder(string familyName, string category, int width, int height)
        {
            var visual = new DrawingVisual();
            var typeface = new Typeface("Segoe UI");
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(236, 239, 241)), null, new Rect(0, 0, width, height));
                string initial = string.IsNullOrEmpty(category) ? "?" : category.Substring(0, 1).ToUpperInvariant();
                DrawCentered(dc, initial, typeface, height / 3.0, Brushes.SlateGray, width, height * 0.2);
                DrawCentered(dc, category ?? "", typeface, height / 14.0, Brushes.Gray, width, height * 0.66);
                DrawCentered(dc, familyName ?? "", typeface, height / 14.0, Brushes.DimGray, width, height * 0.8);
            }
            var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            return new ThumbnailBitmap(target);
        }

        private static void DrawCentered(DrawingContext dc, string text, Typeface typeface, double size, Brush brush, double width, double top)
        {
            var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, size, brush, 1.0)
            {
                MaxTextWidth = width,
                TextAlignment = TextAlignment.Center,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            dc.DrawText(formatted, new Point(0, top));
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSize { public int Width; public int Height; }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            [PreserveSig] int GetImage(NativeSize size, int flags, out IntPtr phbm);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IShellItemImageFactory factory);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
