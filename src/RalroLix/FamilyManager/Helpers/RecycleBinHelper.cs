/*
 * Sends existing files to the recycle bin through the shell's SHFileOperation, putting every path
 * in one request with undo allowed and no prompts or progress UI. The single-path overload checks
 * existence and hands off to the list overload, which filters again and builds the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace RalroLix.FamilyManager.Helpers
{
    public static class RecycleBinHelper
    {
        /// <summary>
        /// Field order and CharSet must line up with the shell structure and the import below so
        /// strings are marshalled at the width the function expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            [MarshalAs(UnmanagedType.U4)]
            public int wFunc;
            public string pFrom;
            public string pTo;
            public short fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        private const int FO_DELETE = 3;
        private const int FOF_ALLOWUNDO = 0x40;
        private const int FOF_NOCONFIRMATION = 0x0010;
        private const int FOF_SILENT = 0x0004;

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

        public static bool SendToRecycleBin(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return false;

            return SendToRecycleBin(new[] { filePath });
        }

        public static bool SendToRecycleBin(IEnumerable<string> filePaths)
        {
            if (filePaths == null) return false;

            var validPaths = new List<string>();
            foreach (var path in filePaths)
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    validPaths.Add(path);
            }

            // An empty filtered list counts as success with nothing done.
            if (validPaths.Count == 0) return true;

            // Use shell approach under the hood
            try
            {
                // pFrom must hold null-separated paths ending in a double null, e.g. "a\0b\0\0".
                string fromStr = string.Join("\0", validPaths) + "\0\0";

                SHFILEOPSTRUCT fileOp = new SHFILEOPSTRUCT
                {
                    wFunc = FO_DELETE,
                    pFrom = fromStr,
                    fFlags = (short)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT)
                };

                int result = SHFileOperation(ref fileOp);
                // Zero from SHFileOperation means success; any other code is reported as false.
                return result == 0;
            }
            catch
            {
                // Without the shell (the interop call throws) nothing was moved to the Recycle
                // Bin: the files stay where they are and the caller keeps their records.
                return false;
            }
        }
    }
}
