/*
 * Small helpers of the Family Manager: plain texts used by the compare, duplicate and sync code (S),
 * texts by key for the duplicate service (LocalizationHelper), and the thumbnail bitmaps
 * (ThumbnailHelper): the Windows shell's thumbnail of a file, a plain tile coloured by category as
 * placeholder, and saving a bitmap as PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace RalroLix.FamilyManager.Helpers
{
    /// <summary>Plain texts of the compare, duplicate and sync code.</summary>
    public static class S
    {
        /// <summary>
        /// Being const, each of these values is copied into the calling code when it is compiled,
        /// so a code in another assembly that reads them only sees a change once it is rebuilt.
        /// </summary>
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
        /// <summary>
        /// Every key in Texts starts with this prefix, so T finds a text only when given the full
        /// key; a short key such as "Status.Completed" misses and comes back unchanged.
        /// </summary>
        private const string Prefix = "RalroLix.FamilyManager.Duplicates.Service.";

        /// <summary>
        /// Built with the default comparer, which is ordinal and case-sensitive, so a key that
        /// differs only in case is not found and is returned as given.
        /// </summary>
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
            // The null check comes first because TryGetValue throws on a null key; a null key
            // therefore returns null.
            return key != null && Texts.TryGetValue(key, out var text) ? text : key;
        }
    }

    /// <summary>A thumbnail image, held as its PNG bytes.</summary>
    public sealed class ThumbnailBitmap : IDisposable
    {
        /// <summary>
        /// Keeps the array it is given rather than a copy, so later writes to that array show
        /// through PngBytes.
        /// </summary>
        public ThumbnailBitmap(byte[] pngBytes)
        {
            PngBytes = pngBytes;
        }

        public byte[] PngBytes { get; }

        /// <summary>
        /// Holds only a managed byte array; the native bitmap it came from is deleted in
        /// ExtractShellThumbnail, so there is nothing left to release here.
        /// </summary>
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
            // Starts at zero so the finally block deletes only a handle that GetImage actually
            // returned.
            IntPtr hBitmap = IntPtr.Zero;
            try
            {
                Guid iid = typeof(IShellItemImageFactory).GUID;
                // With PreserveSig false, a failing HRESULT here becomes an exception, which the
                // catch below turns into null.
                SHCreateItemFromParsingName(filePath, IntPtr.Zero, ref iid, out IShellItemImageFactory factory);
                // SIIGBF_THUMBNAILONLY (0x8): no icon in place of a missing thumbnail.
                if (factory == null || factory.GetImage(new NativeSize { Width = width, Height = height }, 0x8, out hBitmap) != 0 || hBitmap == IntPtr.Zero)
                    return null;
                // The pixels are copied into managed PNG bytes before the finally block deletes
                // the handle, so the returned bitmap never depends on the GDI object.
                return new ThumbnailBitmap(EncodeHBitmap(hBitmap));
            }
            catch
            {
                // Any failure, such as a bad path, a COM error or a failed encode, gives null
                // instead of reaching the caller.
                return null;
            }
            finally
            {
                // Runs on every path, the early null return included, so the GDI bitmap is freed
                // exactly once.
                if (hBitmap != IntPtr.Zero) DeleteObject(hBitmap);
            }
        }

        private static byte[] EncodeHBitmap(IntPtr hBitmap)
        {
            // Int32Rect.Empty takes the whole bitmap, and IntPtr.Zero means no palette is passed.
            var source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        public static void SaveBitmapToPng(ThumbnailBitmap bitmap, string path)
        {
            // Replaces any file already at the path; a null bitmap throws before anything is
            // written.
            File.WriteAllBytes(path, bitmap.PngBytes);
        }

        /// <summary>A plain tile in a colour of the category (the same category always gives the same colour).</summary>
        public static ThumbnailBitmap GenerateCategoryPlaceholder(string familyName, string category, int width, int height)
        {
            uint hash = 2166136261;
            // A null category is hashed like an empty one. Multiplication wraps modulo 2^32 in the
            // default unchecked context. Example: an empty category leaves the starting value
            // 0x811C9DC5; its low byte C5 masked to 6 bits gives 5, so r is 165, 9D gives g 189
            // and 1C gives b 188.
            foreach (char c in category ?? "") hash = (hash ^ c) * 16777619;
            // A light tint: each channel between 160 and 223.
            byte r = (byte)(160 + (hash & 0x3F)), g = (byte)(160 + ((hash >> 8) & 0x3F)), b = (byte)(160 + ((hash >> 16) & 0x3F));
            return new ThumbnailBitmap(SolidPng(width, height, r, g, b));
        }

        /// <summary>A PNG of one colour (8-bit RGB).</summary>
        private static byte[] SolidPng(int width, int height, byte r, byte g, byte b)
        {
            // Each scanline is one filter byte, left at zero (no filter), followed by three bytes
            // per pixel; width 4 gives rows of 13 bytes.
            var raw = new byte[height * (1 + width * 3)];
            for (int y = 0; y < height; y++)
            {
                int row = y * (1 + width * 3);
                for (int x = 0; x < width; x++)
                {
                    // The +1 skips the row's filter byte.
                    raw[row + 1 + x * 3] = r;
                    raw[row + 2 + x * 3] = g;
                    raw[row + 3 + x * 3] = b;
                }
            }
            byte[] compressed;
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the zlib stream is disposed. The dispose writes
                // the stream's trailer, so ToArray must come after it.
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                compressed = ms.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                // IHDR always holds 13 bytes; the last three (compression, filter and interlace
                // methods) stay zero.
                var header = new byte[13];
                WriteBigEndian(header, 0, width);
                WriteBigEndian(header, 4, height);
                header[8] = 8;  // bit depth
                header[9] = 2;  // colour type: RGB
                // PNG needs IHDR first and IEND last, with the image data between them.
                WriteChunk(png, "IHDR", header);
                WriteChunk(png, "IDAT", compressed);
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        /// <summary>
        /// The length field counts only the data. The CRC covers the type and the data but not the
        /// length, which is why those two are joined in one array.
        /// </summary>
        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBigEndian(length, 0, data.Length);
            stream.Write(length, 0, 4);
            var typeAndData = new byte[4 + data.Length];
            // The type must be at least four ASCII characters or GetBytes throws; only the first
            // four are written.
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, typeAndData, 0);
            Array.Copy(data, 0, typeAndData, 4, data.Length);
            stream.Write(typeAndData, 0, typeAndData.Length);
            var crc = new byte[4];
            // The cast to int keeps the CRC's bit pattern, so values above int.MaxValue are still
            // written correctly.
            WriteBigEndian(crc, 0, (int)Crc32(typeAndData));
            stream.Write(crc, 0, 4);
        }

        /// <summary>
        /// Most significant byte first, as PNG requires; 13 is written as 00 00 00 0D.
        /// </summary>
        private static void WriteBigEndian(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        /// <summary>
        /// Works one bit at a time with the reflected polynomial, starting from all ones and
        /// inverting at the end.
        /// </summary>
        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte d in data)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        /// <summary>
        /// Sequential layout lets the struct be passed by value as the native pair of 32-bit width
        /// and height.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSize { public int Width; public int Height; }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing; the caller treats any nonzero
            /// value as no thumbnail.
            /// </summary>
            [PreserveSig] int GetImage(NativeSize size, int flags, out IntPtr phbm);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IShellItemImageFactory factory);

        /// <summary>
        /// Frees the GDI bitmap that GetImage created; its return value is ignored.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
