/*
 * Turns a license execution token into a cached 32-byte key through a native unwrap call, and
 * hands out conversion factors only while that key is present. Each factor getter first runs
 * EnsureKeyLoaded, which checks the token, unwraps it and caches the result under a lock. It then
 * multiplies its constant by VerifyKey, which returns 1.0 or throws. Every failure surfaces as an
 * InvalidOperationException, usually after a tamper report. ClearKey wipes the cache, so the next
 * getter call repeats the whole unwrap.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.FamilyAnalysis
{
    internal static class ConversionKeyGuard
    {
        const string DllName = "RalroLix.Shield.dll";
        /// <summary>
        /// Every write to _engineeringKey and _keyReady happens inside this lock; only the
        /// fast-path reads happen outside it.
        /// </summary>
        static readonly object _sync = new object();
        static byte[] _engineeringKey = null;
        static bool _keyReady = false;

        const double MM_FACTOR = 0.003280839895;
        const double CALIBRATED_FACTOR = 0.492125984;
        const double CM_FACTOR = 0.03280839895;
        const double ONE_AND_HALF = 1.5;

        /// <summary>
        /// The native call returns 1 on success, and any other code is treated as failure below.
        /// Both lengths passed are 32, matching the token check and the output buffer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Shield_UnwrapEngineeringKey(
            [In] byte[] wrappedToken,
            int wrappedLen,
            [Out] byte[] engineeringKey,          // MUST be 32 bytes
            int keyLen);                          // MUST be 32

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnsureKeyLoaded()
        {
            // Fast path without the lock. The same test is repeated inside the lock because
            // another thread may finish loading between the two reads.
            if (_keyReady && _engineeringKey != null) return;

            lock (_sync)
            {
                if (_keyReady && _engineeringKey != null) return;

                var token = Licensing.LicenseGuard.ActiveExecutionToken;

                // The token must be exactly 32 bytes, the length handed to the native call. A null
                // token or any other length is reported and thrown before anything native runs.
                if (token == null || token.Length != 32)
                {
                    Licensing.LicenseGuard.ReportTamper(null);
                    throw new InvalidOperationException(Resources2.Messages.jbo());
                }

                if (!Licensing.LicenseGuard.ValidateExecutionToken(null))
                {
                    Licensing.LicenseGuard.ReportTamper(null);
                    throw new InvalidOperationException(Resources2.Messages.jbp());
                }

                // The key is unwrapped into a local buffer and cached only after every check
                // passes, so a failed attempt leaves the cache empty and the next call retries.
                byte[] temp = new byte[32];
                int rc = 0;

                try
                {
                    // A native library that can't be found or loaded shows up here as an exception
                    // such as DllNotFoundException. Its message is reported, and the exception is
                    // rethrown wrapped as the inner exception.
                    rc = Shield_UnwrapEngineeringKey(token, 32, temp, 32);
                }
                catch (Exception ex)
                {
                    Licensing.LicenseGuard.ReportTamper(Resources2.Messages.jbq() + ex.Message);
                    throw new InvalidOperationException(Resources2.Messages.jbr(), ex);
                }

                if (rc != 1)
                {
                    // The output buffer is wiped before throwing, so rejected key bytes don't
                    // linger in memory.
                    Array.Clear(temp, 0, temp.Length);
                    Licensing.LicenseGuard.ReportTamper(Resources2.Messages.jbs());
                    throw new InvalidOperationException(Resources2.Messages.jbt());
                }

                // An all-zero buffer is rejected even when rc is 1; VerifyKey checks the same
                // condition on every later factor call.
                bool hasNonZero = false;
                for (int i = 0; i < 32; i++)
                {
                    if (temp[i] != 0)
                    {
                        hasNonZero = true;
                        break;
                    }
                }

                if (!hasNonZero)
                {
                    Licensing.LicenseGuard.ReportTamper(Resources2.Messages.jbu());
                    throw new InvalidOperationException(Resources2.Messages.jbv());
                }

                // Cache engineering key material
                _engineeringKey = temp;
                // This is set last, and the fast path requires both fields, so it passes only
                // after the key is stored.
                _keyReady = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double GetMillimeterFactor()
        {
            // Must wrap correctly before even preparing factor.
            EnsureKeyLoaded();

            // VerifyKey returns exactly 1.0 or throws, so the result equals MM_FACTOR
            // (0.003280839895, which is 1/304.8) whenever the key is valid.
            return MM_FACTOR * VerifyKey();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double GetCalibratedFactor()
        {
            EnsureKeyLoaded();
            return CALIBRATED_FACTOR * VerifyKey();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double GetCentimeterFactor()
        {
            EnsureKeyLoaded();
            return CM_FACTOR * VerifyKey();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double GetOneAndHalfScale()
        {
            EnsureKeyLoaded();
            // ONE_AND_HALF times 1.0 gives 1.5. Like the other getters, this throws instead of
            // returning when the key is missing.
            return ONE_AND_HALF * VerifyKey();
        }

        /// <summary>
        /// Checks that the cached engineering key (32 bytes) is present and not all zero,
        /// then returns 1.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double VerifyKey()
        {
            // The cache is re-checked on every call, so if ClearKey ran after EnsureKeyLoaded
            // returned, this throws rather than handing out a factor.
            if (_engineeringKey == null || _engineeringKey.Length != 32)
                throw new InvalidOperationException(Resources2.Messages.jbw());
            // All bytes are ORed together, so sum stays 0 only when every byte is 0; for example,
            // bytes {0, 0, 4, 0, ...} give sum 4 and pass.
            int sum = 0;
            for (int i = 0; i < 32; i++)
                sum |= _engineeringKey[i];
            if (sum == 0)
                throw new InvalidOperationException(Resources2.Messages.jbx());
            return 1.0;
        }

        // Clears the cached key material.
        public static void ClearKey()
        {
            lock (_sync)
            {
                if (_engineeringKey != null)
                {
                    // The array is zeroed in place before the reference is dropped, so the bytes
                    // are overwritten and not just left unreferenced.
                    Array.Clear(_engineeringKey, 0, _engineeringKey.Length);
                    _engineeringKey = null;
                }
                _keyReady = false;
            }
        }
    }

    /// <summary>
    /// Holds a fixed byte table that DecodeText turns into a string.
    /// </summary>
    internal static class TextTable
    {
        private static readonly byte[] data = new byte[]
        {
            90, 89, 90, 72, 20, 75, 23, 69, 76, 20, 22, 78, 65, 66, 24, 76, 89, 10, 95, 71,
            65, 19, 18, 16, 71, 64, 71, 27, 24, 74, 26, 69, 8, 94, 11, 65, 18, 20, 21, 71,
            71, 18, 21, 77, 29, 66, 25, 77, 94, 15, 86, 20, 65, 69, 74, 68, 77, 64, 79, 75,
            77, 24, 25, 24
        };

        public static string DecodeText()
        {
            char[] array = new char[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // Each byte is XORed with 109 plus the low four bits of its index, so the mask
                // cycles through 109..124 every 16 positions; for example, index 17 uses 109 + 1 =
                // 110.
                array[i] = (char)(data[i] ^ (109 + (i & 0xF)));
            }
            return new string(array);
        }
    }
}
