/*
 * Decides whether the add-in may run and produces a 32-byte execution token with an HMAC over it,
 * which other code reads through ActiveExecutionToken. ValidateLicense is the main entry: it runs
 * VerifyEnvironment's integrity and debugger probes, then checks a stored RSA-signed key bound to
 * the machine id or falls back to a registry-backed trial, then the clock, the signed cloud lease
 * and, in floating mode, a server seat. Any failure clears the token, while a detected tamper also
 * deactivates the stored license and latches tamperDetected until SaveActivation resets it. A
 * background heartbeat repeats these checks, and lease refreshes and network time checks run on
 * the thread pool.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using App.FamilyAnalysis;
using Resources2;
using RalroLix.Helpers;

namespace Licensing
{
    internal static partial class LicenseGuard
    {
        private const string RegistryPath = "SOFTWARE\\RalroLix";

        private const string LegacyRegistryPath = "SOFTWARE\\WallJoinPro";

        private const string LicenseKeyValueName = "LicenseKey";

        private const string DeactivatedValueName = "_deactivated";

        private const string StateSyncValueName = "_stateSync";

        private const string OnlineSerialKeyValueName = "OnlineSerialKey";

        private const string SignedCloudLeaseValueName = "SignedCloudLease";

        private const string TamperFlagValueName = "_tamperFlag";

        private const string LicenseModeValueName = "LicenseMode";

        private const string MaxSeatsValueName = "MaxSeats";

        public const int TrialDays = 14;

        private const string ShieldLibrary = "RalroLix.Shield.dll";

        public const string PublicKeyXml = "<RSAKeyValue><Modulus>w8kcU3CPqGFvQMRDBRDhqlL/kHCiSyEkf8ZSHCATqqOecbb0+VvKBO885pIjAQ2AdMJQCSCovEJPTQGtwraaZQO0hBHC9hDz5mWGNTALof7FtLwhBPm0yvNQua2olgUPCSBl6+O4Uryquj8O7RovNN90yJ6lZhhcZwZSN5Aqs4hj5j4M/mAmYuHgTY2mheHcpoDl8UGEN/RF1Vb9JEmheKtGp6cNF+7WhgBvJ8R0kXWLVsztt9uxwZSsAJ1CcMvkMyhOzdKgrKvq6HpdSiAsbRMAuV2kU9zmVluw2pUtu8hYsvTaztvizBGkoa50Ic5MYdLWVwwK+54kox6kXQtxXw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private const string TrialStartValueName = "_asTrialStart";

        private const string TrialProofValueName = "_asTrialProof";

        public const int TrialPeriodDays = 14;

        private const string ExplorerAdvancedPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced";

        private const string HardwareSyncValueName = "_rxHwSync";

        /// <summary>
        /// Minimum gap between two lease refreshes started by QueueLeaseRefresh; the static
        /// constructor sets it to 24 hours.
        /// </summary>
        private static readonly TimeSpan LeaseRefreshInterval;

        /// <summary>
        /// Guards lastLeaseRefresh and leaseRefreshRunning together, so the heartbeat and any other
        /// caller cannot start two lease refreshes at once.
        /// </summary>
        private static readonly object leaseLock;

        /// <summary>
        /// UTC time the last refresh was started, not finished; it starts at MinValue so the first
        /// call always passes the interval check.
        /// </summary>
        private static DateTime lastLeaseRefresh;

        /// <summary>
        /// True while a queued refresh worker runs; the worker clears it in its finally block under
        /// leaseLock, so a throwing refresh cannot block later ones.
        /// </summary>
        private static bool leaseRefreshRunning;

        /// <summary>
        /// SHA-256 result from DeriveExecutionToken; null means no check has succeeded yet or the
        /// last one failed.
        /// </summary>
        private static byte[] executionToken;

        /// <summary>
        /// HMAC-SHA256 of executionToken keyed by the machine id; ValidateExecutionToken recomputes
        /// it, so a token altered in memory or derived on another machine fails.
        /// </summary>
        private static byte[] executionTokenMac;

        /// <summary>
        /// Latched flag: once MarkTampered sets it, VerifyEnvironment, VerifyLoadedModules and
        /// ValidateExecutionToken all fail until SaveActivation clears it.
        /// </summary>
        private static bool tamperDetected;

        private static string tamperReason;

        /// <summary>
        /// Serializes writes to executionToken and executionTokenMac so the two are always replaced
        /// or cleared as a pair.
        /// </summary>
        private static readonly object tokenLock;

        /// <summary>
        /// Set when the server grants a floating seat or offline grace applies; AcquireFloatingSeat
        /// reuses it for 12 minutes after seatAcquiredAt.
        /// </summary>
        private static bool seatAcquired;

        private static DateTime seatAcquiredAt;

        /// <summary>
        /// Last user-facing seat outcome: null after a clean grant, a grace notice when offline, or
        /// the server's message after a refusal.
        /// </summary>
        private static string floatingSeatMessage;

        private static Thread heartbeatThread;

        /// <summary>
        /// Volatile so the heartbeat thread sees StopHeartbeat's write without a lock; the loop
        /// reads it before and after each sleep.
        /// </summary>
        private static volatile bool heartbeatRunning;

        /// <summary>
        /// Lower-case substrings matched against running process names in VerifyEnvironment; filled
        /// once in the static constructor.
        /// </summary>
        private static readonly string[] blockedProcessNames;

        /// <summary>
        /// Throttles QueueClockSync to one network time check per hour; MinValue lets the first
        /// call through.
        /// </summary>
        private static DateTime lastClockSync;

        /// <summary>
        /// The shield entry points return nonzero for pass; a missing library or entry point throws
        /// on first call, and every caller turns that exception into a failure.
        /// </summary>
        [DllImport(ShieldLibrary, EntryPoint = "Shield_AuditSecurity", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ShieldAuditSecurity();

        [DllImport(ShieldLibrary, EntryPoint = "Shield_ValidatePublicKey", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ShieldValidatePublicKey([MarshalAs(UnmanagedType.LPStr)] string publicKeyXml, int length);

        [DllImport(ShieldLibrary, EntryPoint = "Shield_VerifyClockIntegrity", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ShieldVerifyClockIntegrity();

        [DllImport(ShieldLibrary, EntryPoint = "Shield_GetMachineId", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ShieldGetMachineId([Out] StringBuilder buffer, int capacity);

        [DllImport(ShieldLibrary, EntryPoint = "Shield_GetLegacyMachineId", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ShieldGetLegacyMachineId([Out] StringBuilder buffer, int capacity);

        /// <summary>
        /// Takes a random challenge and returns a response that VerifyHandshake compares with its
        /// own computation of the same transform.
        /// </summary>
        [DllImport(ShieldLibrary, EntryPoint = "Shield_Handshake", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ShieldHandshake(ulong challenge, out ulong response);

        /// <summary>
        /// Receives the native entry address of a compiled managed method, as produced by
        /// GetFunctionPointer in VerifyLoadedModules.
        /// </summary>
        [DllImport(ShieldLibrary, EntryPoint = "Shield_VerifyMethodIntegrity", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ShieldVerifyMethodIntegrity(IntPtr functionPointer);

        /// <summary>
        /// Win32 call that reports whether a debugger is attached to the given process from outside
        /// it.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CheckRemoteDebuggerPresent", ExactSpelling = true, SetLastError = true)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr processHandle, [MarshalAs(UnmanagedType.Bool)] ref bool isDebuggerPresent);

        /// <summary>
        /// Used here only for the volume serial number, which is mixed into the clock stamp file so
        /// its bytes decode to the stored time only on the same volume.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        public static bool IsFloatingLicense
        {
            get
            {
                // Compares the stored mode case-insensitively with a fixed mode name; a missing
                // mode reads as null and gives false.
                return string.Equals(GetLicenseMode(), Messages.fhi(), StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string FloatingSeatMessage
        {
            get
            {
                return floatingSeatMessage;
            }
        }

        /// <summary>
        /// True when a seat token is stored but the saved signed lease fails validation or has
        /// expired; with no seat token IsLeaseCurrent returns true, so this is false.
        /// </summary>
        public static bool IsCloudHeartbeatExpired => !IsLeaseCurrent();

        /// <summary>
        /// Reset to null at the start of every ValidateLicense call and set to a message on each of
        /// its failure paths.
        /// </summary>
        public static string? LastLicenseCheckFailureReason { get; private set; }

        public static bool IsTamperDetected
        {
            get
            {
                return tamperDetected;
            }
        }

        public static string TamperReason
        {
            get
            {
                return tamperReason;
            }
        }

        /// <summary>
        /// Sets the latch and wipes the in-memory token first, so later checks fail even if the
        /// cleanup below throws. It then clears the ConversionKeyGuard key, calls
        /// DeactivateLicense, which removes stored keys and sets the deactivated marker, and
        /// records the UTC time plus reason under the current-user key; errors after the wipe are
        /// swallowed.
        /// </summary>
        private static void MarkTampered(string reason = null)
        {
            tamperDetected = true;
            // A null reason falls back to a fixed default message so TamperReason is never null
            // once the latch is set.
            tamperReason = reason ?? Messages.fhj();
            lock (tokenLock)
            {
                executionToken = null;
                executionTokenMac = null;
            }
            try
            {
                ConversionKeyGuard.ClearKey();
                DeactivateLicense();
                using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Messages.fhk());
                registryKey?.SetValue(Messages.fhl(), DateTime.UtcNow.ToString(Messages.fhm(), CultureInfo.InvariantCulture) + Messages.fhn() + tamperReason);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lets other parts of the add-in raise the same latch, token wipe and deactivation as the
        /// internal checks.
        /// </summary>
        public static void ReportTamper(string reason = null)
        {
            MarkTampered(reason);
        }

        /// <summary>
        /// Drops the token without latching tamper or touching stored license data; used for
        /// ordinary failures such as an expired key or an unlicensed start.
        /// </summary>
        private static void ClearExecutionToken()
        {
            lock (tokenLock)
            {
                executionToken = null;
                executionTokenMac = null;
            }
            try
            {
                ConversionKeyGuard.ClearKey();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs once before the type is first used; AssemblyResolver.Initialize comes last and its
        /// exceptions are swallowed so type initialization still completes.
        /// </summary>
        static LicenseGuard()
        {
            LeaseRefreshInterval = TimeSpan.FromHours(24.0);
            leaseLock = new object();
            lastLeaseRefresh = DateTime.MinValue;
            executionToken = null;
            executionTokenMac = null;
            tamperDetected = false;
            tamperReason = null;
            tokenLock = new object();
            seatAcquired = false;
            seatAcquiredAt = DateTime.MinValue;
            floatingSeatMessage = null;
            heartbeatThread = null;
            heartbeatRunning = false;
            // Each entry is matched as a substring of the lowercased process name, so a short
            // entry also catches longer names that contain it.
            blockedProcessNames = new string[17]
            {
                Messages.fho(),
                Messages.fhp(),
                Messages.fhq(),
                Messages.fhr(),
                Messages.fhs(),
                Messages.fht(),
                Messages.fhu(),
                Messages.fhv(),
                Messages.fhw(),
                Messages.fhx(),
                Messages.fhy(),
                Messages.fhz(),
                Messages.fia(),
                Messages.fib(),
                Messages.fic(),
                Messages.fid(),
                Messages.fie()
            };
            lastClockSync = DateTime.MinValue;
            try
            {
                AssemblyResolver.Initialize();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lazily runs the full ValidateLicense when no token exists; if that fails the token stays
        /// null and null is returned, so callers must treat null as unlicensed. Once a token is set
        /// it is returned without rechecking.
        /// </summary>
        public static byte[] ActiveExecutionToken
        {
            get
            {
                if (executionToken == null)
                {
                    ValidateLicense();
                }
                return executionToken;
            }
        }

        /// <summary>
        /// Draws an 8-byte random challenge, computes the expected response locally with an XOR, a
        /// rotation and an addition, and asks the shield library for its answer. Only a status of 1
        /// with an exactly matching response passes; any exception counts as failure.
        /// </summary>
        private static bool VerifyHandshake()
        {
            try
            {
                byte[] array = new byte[8];
                using (RandomNumberGenerator randomNumberGenerator = RandomNumberGenerator.Create())
                {
                    randomNumberGenerator.GetBytes(array);
                }
                ulong num = BitConverter.ToUInt64(array, 0);
                // A zero challenge is replaced by a fixed nonzero value, so the native side never
                // receives zero.
                if (num == 0L)
                {
                    num = 6351378444400717783uL;
                }
                ulong num2 = num ^ 12051511989627106279uL;
                // A left shift by 19 ORed with a right shift by 45 is a 64-bit rotate left by 19,
                // since 19 + 45 = 64.
                ulong num3 = (num2 << 19) | (num2 >> 45);
                // unchecked lets the addition wrap modulo 2^64 instead of throwing when checked
                // arithmetic is enabled.
                num3 = unchecked(num3 + 7935893166114245170uL);
                if (ShieldHandshake(num, out ulong response) != 1)
                {
                    return false;
                }
                return response == num3;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false at once if tamper is already latched. Otherwise it runs, in order, the
        /// companion file probe, native audit, optional hash pin, handshake, public-key check and
        /// loaded-module scan; then debugger, environment-variable and process-name checks; then
        /// checks on the add-in assembly itself. Each failed check latches tamper with its own
        /// reason and returns false, but an exception escaping the outer block only clears the
        /// token.
        /// </summary>
        public static bool VerifyEnvironment()
        {
            if (tamperDetected)
            {
                return false;
            }
            try
            {
                try
                {
                    string fileName = null;
                    // Location is empty for an assembly loaded from bytes; then the file checks
                    // and hash pin are skipped while the native calls still run.
                    string location = Assembly.GetExecutingAssembly().Location;
                    if (!string.IsNullOrEmpty(location))
                    {
                        fileName = Path.Combine(Path.GetDirectoryName(location), Messages.fif());
                        if (!File.Exists(fileName))
                        {
                            MarkTampered(Messages.fig());
                            return false;
                        }
                        FileInfo fileInfo = new FileInfo(fileName);
                        // The companion file must be between 25,000 and 25,000,000 bytes; a
                        // truncated or oversized file fails before it is opened.
                        if (fileInfo.Length < 25000 || fileInfo.Length > 25000000)
                        {
                            MarkTampered(Messages.fih());
                            return false;
                        }
                        using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            // Reads the first two bytes and compares them with a fixed pair; a
                            // short read also fails.
                            byte[] array = new byte[2];
                            if (fileStream.Read(array, 0, 2) != 2 || array[0] != 77 || array[1] != 90)
                            {
                                MarkTampered(Messages.fii());
                                return false;
                            }
                        }
                    }
                    if (ShieldAuditSecurity() == 0)
                    {
                        MarkTampered(Messages.fij());
                        return false;
                    }
                    // When TextTable.DecodeText gives a non-empty value and the path is known, the
                    // whole file is hashed with SHA-256, each byte formatted with Messages.fik,
                    // and compared case-insensitively with that value; an empty value skips the
                    // pin.
                    string text = TextTable.DecodeText();
                    if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(fileName))
                    {
                        try
                        {
                            using (SHA256 sHA = SHA256.Create())
                            {
                                using FileStream fileStream2 = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                byte[] array2 = sHA.ComputeHash(fileStream2);
                                StringBuilder stringBuilder = new StringBuilder(64);
                                for (int i = 0; i < array2.Length; i++)
                                {
                                    stringBuilder.Append(array2[i].ToString(Messages.fik()));
                                }
                                if (!string.Equals(stringBuilder.ToString(), text, StringComparison.OrdinalIgnoreCase))
                                {
                                    MarkTampered(Messages.fil());
                                    return false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any I/O or hashing error during the pin is itself treated as tamper,
                            // with the exception message appended to the reason.
                            MarkTampered(Messages.fim() + ex.Message);
                            return false;
                        }
                    }
                    if (!VerifyHandshake())
                    {
                        MarkTampered(Messages.fin());
                        return false;
                    }
                    // Hands the same key XML that ValidateLicenseKey and TryValidateLease verify
                    // signatures with to the native side, which can reject a replaced key.
                    if (ShieldValidatePublicKey(Messages.fio(), Messages.fio().Length) == 0)
                    {
                        MarkTampered(Messages.fip());
                        return false;
                    }
                    // VerifyLoadedModules latches tamper itself with a specific reason, so none is
                    // set here.
                    if (!VerifyLoadedModules())
                    {
                        return false;
                    }
                }
                catch (Exception ex2)
                {
                    // Only the exception's type name goes into the reason, not its message.
                    MarkTampered(Messages.fiq() + ex2.GetType().Name + Messages.fir());
                    return false;
                }
                // Debugger.IsLogging is true only when an attached debugger is logging; both
                // checks look at managed debuggers.
                if (Debugger.IsAttached || Debugger.IsLogging())
                {
                    MarkTampered(Messages.fis());
                    return false;
                }
                try
                {
                    bool isDebuggerPresent = false;
                    // An exception from the native call is swallowed, so an unavailable API does
                    // not block start-up.
                    CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref isDebuggerPresent);
                    if (isDebuggerPresent)
                    {
                        MarkTampered(Messages.fit());
                        return false;
                    }
                }
                catch
                {
                }
                try
                {
                    string environmentVariable = Environment.GetEnvironmentVariable(Messages.fiu());
                    string environmentVariable2 = Environment.GetEnvironmentVariable(Messages.fiv());
                    string environmentVariable3 = Environment.GetEnvironmentVariable(Messages.fiw());
                    string environmentVariable4 = Environment.GetEnvironmentVariable(Messages.fix());
                    // The first two variables fail only when equal to one fixed value; the other
                    // two fail when set to anything non-empty.
                    if (environmentVariable == Messages.fiy() || environmentVariable2 == Messages.fiy() || !string.IsNullOrEmpty(environmentVariable3) || !string.IsNullOrEmpty(environmentVariable4))
                    {
                        MarkTampered(Messages.fiz());
                        return false;
                    }
                }
                catch
                {
                }
                try
                {
                    // Every process on the machine is enumerated; a process whose name cannot be
                    // read is skipped, and each Process is disposed in finally even when the loop
                    // returns early.
                    Process[] processes = Process.GetProcesses();
                    foreach (Process process in processes)
                    {
                        try
                        {
                            try
                            {
                                string text2 = process.ProcessName.ToLowerInvariant();
                                string[] array3 = blockedProcessNames;
                                foreach (string text3 in array3)
                                {
                                    // Example: an entry "abc" matches both "abc" and "xabcx",
                                    // because the test is Contains on the lowercased name.
                                    if (text2.Contains(text3))
                                    {
                                        MarkTampered(Messages.fja() + text3);
                                        return false;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        finally
                        {
                            process.Dispose();
                        }
                    }
                }
                catch
                {
                }
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                // An assembly emitted in memory has no file on disk to check.
                if (executingAssembly.IsDynamic)
                {
                    MarkTampered(Messages.fjb());
                    return false;
                }
                string location2 = executingAssembly.Location;
                if (!string.IsNullOrEmpty(location2) && File.Exists(location2))
                {
                    FileInfo fileInfo2 = new FileInfo(location2);
                    // The add-in assembly fails below 100,000 bytes; unlike the companion file it
                    // has no upper bound.
                    if (fileInfo2.Length < 100000)
                    {
                        MarkTampered(Messages.fjc());
                        return false;
                    }
                    using FileStream fileStream3 = new FileStream(location2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    byte[] array4 = new byte[2];
                    if (fileStream3.Read(array4, 0, 2) != 2 || array4[0] != 77 || array4[1] != 90)
                    {
                        MarkTampered(Messages.fjd());
                        return false;
                    }
                }
            }
            catch
            {
                ClearExecutionToken();
                return false;
            }
            // Reads the latch again because the heartbeat or the clock-sync worker can call
            // MarkTampered while these checks run.
            return !tamperDetected;
        }

        /// <summary>
        /// Scans the names of all loaded assemblies for six fixed substrings, then checks three
        /// public static methods, one here and two on LicenseGuard2, through the shield library and
        /// by reading the first byte at each native entry address. A method that cannot be found by
        /// name is skipped rather than failed.
        /// </summary>
        public static bool VerifyLoadedModules()
        {
            if (tamperDetected)
            {
                return false;
            }
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int num = 0; num < assemblies.Length; num++)
                {
                    try
                    {
                        string text = assemblies[num].GetName().Name?.ToLowerInvariant() ?? Messages.fft();
                        if (text.Contains(Messages.fje()) || text.Contains(Messages.fjf()) || text.Contains(Messages.fhx()) || text.Contains(Messages.fjg()) || text.Contains(Messages.fht()) || text.Contains(Messages.fjh()))
                        {
                            MarkTampered(Messages.fji() + text);
                            return false;
                        }
                    }
                    catch
                    {
                    }
                }
                MethodInfo[] array = new MethodInfo[3]
                {
                    typeof(LicenseGuard).GetMethod(Messages.fjj(), BindingFlags.Static | BindingFlags.Public),
                    typeof(LicenseGuard2).GetMethod(Messages.fjk(), BindingFlags.Static | BindingFlags.Public),
                    typeof(LicenseGuard2).GetMethod(Messages.fjl(), BindingFlags.Static | BindingFlags.Public)
                };
                foreach (MethodInfo methodInfo in array)
                {
                    if (methodInfo == null)
                    {
                        continue;
                    }
                    // A zero entry address fails the check without latching tamper.
                    IntPtr functionPointer = methodInfo.MethodHandle.GetFunctionPointer();
                    if (functionPointer == IntPtr.Zero)
                    {
                        return false;
                    }
                    try
                    {
                        // A native failure status latches tamper; an exception from the call is
                        // ignored and the byte check below still runs.
                        if (ShieldVerifyMethodIntegrity(functionPointer) == 0)
                        {
                            MarkTampered(Messages.fjm());
                            return false;
                        }
                    }
                    catch
                    {
                    }
                    // Fails when the first byte at the entry address equals any of three fixed
                    // values; the reason includes the byte formatted with Messages.fjo.
                    byte b = Marshal.ReadByte(functionPointer);
                    if (b == 233 || b == 235 || b == 204)
                    {
                        MarkTampered(Messages.fjn() + b.ToString(Messages.fjo()));
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Builds the token as SHA-256 over the seed bytes followed by the UTF-8 bytes of a fixed
        /// prefix plus the normalized machine id, and the MAC as HMAC-SHA256 of that token keyed by
        /// a second prefix plus the same id. Both are written under tokenLock so a reader never
        /// pairs a new token with an old MAC. A license passes its RSA signature as seed, a trial
        /// passes bytes built from its start; any error clears both.
        /// </summary>
        private static void DeriveExecutionToken(byte[] seed, string machineId)
        {
            try
            {
                string msg = NormalizeKey(machineId);
                lock (tokenLock)
                {
                    using (SHA256 sHA = SHA256.Create())
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(Messages.fjp() + msg);
                        // The seed goes first and the text after it; a 256-byte seed and 20 bytes
                        // of text give a 276-byte buffer to hash.
                        byte[] array = new byte[seed.Length + bytes.Length];
                        Buffer.BlockCopy(seed, 0, array, 0, seed.Length);
                        Buffer.BlockCopy(bytes, 0, array, seed.Length, bytes.Length);
                        executionToken = sHA.ComputeHash(array);
                    }
                    using HMACSHA256 hMACSHA = new HMACSHA256(Encoding.UTF8.GetBytes(Messages.fjq() + msg));
                    executionTokenMac = hMACSHA.ComputeHash(executionToken);
                }
            }
            catch
            {
                ClearExecutionToken();
            }
        }

        /// <summary>
        /// Passes only when tamper is not latched, both arrays are exactly 32 bytes, the token is
        /// not all zeros, and the HMAC recomputed with the given or current machine id equals the
        /// stored MAC.
        /// </summary>
        public static bool ValidateExecutionToken(string machineId = null)
        {
            try
            {
                if (tamperDetected)
                {
                    return false;
                }
                if (executionToken == null || executionToken.Length != 32)
                {
                    return false;
                }
                if (executionTokenMac == null || executionTokenMac.Length != 32)
                {
                    return false;
                }
                bool flag = true;
                for (int i = 0; i < 32; i++)
                {
                    if (executionToken[i] != 0)
                    {
                        flag = false;
                        break;
                    }
                }
                if (flag)
                {
                    return false;
                }
                // Falls back to GetMachineId when no id is given; NormalizeKey is applied exactly
                // as in DeriveExecutionToken so formatting differences do not break the match.
                string msg = NormalizeKey(string.IsNullOrEmpty(machineId) ? GetMachineId() : machineId);
                using HMACSHA256 hMACSHA = new HMACSHA256(Encoding.UTF8.GetBytes(Messages.fjq() + msg));
                byte[] array = hMACSHA.ComputeHash(executionToken);
                int num = 0;
                // ORs the XOR of every byte pair instead of stopping at the first difference, so
                // the time taken does not depend on where the MACs differ.
                for (int j = 0; j < 32; j++)
                {
                    num |= array[j] ^ executionTokenMac[j];
                }
                return num == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a path under the local application data folder and creates its directory if
        /// needed; returns null when that fails, which both stamp readers treat as no stamp.
        /// </summary>
        private static string GetClockStampPath()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Messages.fjr(), Messages.fjs());
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return Path.Combine(path, Messages.fjt());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the UTC ticks of now as 8 bytes, XORed with the volume serial of a fixed root and
        /// a fixed constant; if the serial cannot be read it stays 0 and the file is still written.
        /// The Hidden and System attributes are cleared first because File.WriteAllBytes refuses to
        /// overwrite a hidden file, then set again.
        /// </summary>
        private static void WriteClockStamp(DateTime now)
        {
            try
            {
                string text = GetClockStampPath();
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                uint num = 0u;
                try
                {
                    GetVolumeInformation(Messages.fju(), null, 0, out num, out _, out _, null, 0);
                }
                catch
                {
                }
                byte[] bytes = BitConverter.GetBytes(now.Ticks ^ num ^ 6351378444400717783L);
                if (File.Exists(text))
                {
                    File.SetAttributes(text, FileAttributes.Normal);
                }
                File.WriteAllBytes(text, bytes);
                File.SetAttributes(text, FileAttributes.Hidden | FileAttributes.System);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when there is no path, no file, or a file not exactly 8 bytes long, leaving
        /// stamp at MinValue. Otherwise it reverses the XOR from WriteClockStamp and returns false
        /// only when now is more than 5 minutes before the stored time; a decoded value outside
        /// DateTime's tick range is ignored, and read errors return false.
        /// </summary>
        private static bool ReadClockStamp(DateTime now, out DateTime stamp)
        {
            stamp = DateTime.MinValue;
            try
            {
                string text = GetClockStampPath();
                if (string.IsNullOrEmpty(text) || !File.Exists(text))
                {
                    return true;
                }
                byte[] array = File.ReadAllBytes(text);
                if (array == null || array.Length != 8)
                {
                    return true;
                }
                uint num = 0u;
                try
                {
                    GetVolumeInformation(Messages.fju(), null, 0, out num, out _, out _, null, 0);
                }
                catch
                {
                }
                long ticks = BitConverter.ToInt64(array, 0) ^ num ^ 6351378444400717783L;
                if (ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks)
                {
                    stamp = new DateTime(ticks, DateTimeKind.Utc);
                    // Example: a stamp of 12:00 passes a check at 11:56 but fails one at 11:54,
                    // since the tolerance is 5 minutes.
                    if (now < stamp.AddMinutes(-5.0))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fails on the first sign that the clock is behind an earlier observation: the native
        /// clock test, a system-folder file's last write time with 15 minutes of slack, the
        /// registry last-seen time with 5 minutes, then the stamp file. On success it queues an
        /// hourly network time check and records the current time everywhere, so each pass raises
        /// the floor for the next call.
        /// </summary>
        public static bool CheckClockRollback(out string reason)
        {
            reason = null;
            try
            {
                try
                {
                    // An exception from the native call, such as a missing library, counts as a
                    // failed clock.
                    if (ShieldVerifyClockIntegrity() == 0)
                    {
                        reason = Messages.fjv();
                        return false;
                    }
                }
                catch
                {
                    reason = Messages.fjw();
                    return false;
                }
                DateTime dateTime = DateTime.UtcNow;
                try
                {
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), Messages.fjx());
                    if (File.Exists(path))
                    {
                        DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(path);
                        // Example: a file last written at 10:00 fails a check run at 09:44 and
                        // passes one at 09:46.
                        if (dateTime < lastWriteTimeUtc.AddMinutes(-15.0))
                        {
                            reason = Messages.fjv();
                            return false;
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    // The current-user value is read first; the local-machine copy is used only
                    // when the first is empty.
                    string text = Registry.CurrentUser.OpenSubKey(Messages.fhk())?.GetValue(Messages.fjy())?.ToString();
                    if (string.IsNullOrEmpty(text))
                    {
                        text = Registry.LocalMachine.OpenSubKey(Messages.fhk())?.GetValue(Messages.fjy())?.ToString();
                    }
                    if (!string.IsNullOrEmpty(text) && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result))
                    {
                        // A stored time more than 365 days ahead of now is treated as bad data and
                        // overwritten rather than locking the user out.
                        if (result > dateTime.AddDays(365.0))
                        {
                            RecordLastSeen(dateTime);
                        }
                        else if (dateTime < result.AddMinutes(-5.0))
                        {
                            reason = Messages.fjv();
                            return false;
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    // A stamp more than 365 days ahead is likewise ignored instead of failing the
                    // check.
                    if (!ReadClockStamp(dateTime, out var stamp) && stamp <= dateTime.AddDays(365.0))
                    {
                        reason = Messages.fjv();
                        return false;
                    }
                }
                catch
                {
                }
                QueueClockSync();
                RecordLastSeen(dateTime);
                return true;
            }
            catch
            {
                reason = Messages.fjz();
                return false;
            }
        }

        /// <summary>
        /// Runs at most once per 60 minutes: a web request with 2-second timeouts reads a date
        /// header, and tamper is latched when local UTC is more than a day behind that date.
        /// Network errors and unparseable dates are ignored, so an offline machine never fails
        /// here.
        /// </summary>
        private static void QueueClockSync()
        {
            if ((DateTime.UtcNow - lastClockSync).TotalMinutes < 60.0)
            {
                return;
            }
            // Stamped before the work is queued, so a slow or failing request still counts toward
            // the hourly limit.
            lastClockSync = DateTime.UtcNow;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    HttpWebRequest obj = (HttpWebRequest)WebRequest.Create(Messages.kir());
                    obj.Method = Messages.kis();
                    obj.Timeout = 2000;
                    obj.ReadWriteTimeout = 2000;
                    using HttpWebResponse httpWebResponse = (HttpWebResponse)obj.GetResponse();
                    string text = httpWebResponse.Headers[Messages.gmt()];
                    if (!string.IsNullOrEmpty(text) && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var result) && DateTime.UtcNow < result.AddDays(-1.0))
                    {
                        MarkTampered(null);
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Writes the time, formatted with Messages.fhm, to the current-user key, then separately
        /// to the local-machine key, which usually needs elevation and may fail, then refreshes the
        /// stamp file. CheckClockRollback compares later readings against all three.
        /// </summary>
        private static void RecordLastSeen(DateTime now)
        {
            try
            {
                string s2 = now.ToString(Messages.fhm(), CultureInfo.InvariantCulture);
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Messages.fhk()))
                {
                    registryKey?.SetValue(Messages.fjy(), s2);
                }
                try
                {
                    using RegistryKey registryKey2 = Registry.LocalMachine.CreateSubKey(Messages.fhk());
                    registryKey2?.SetValue(Messages.fjy(), s2);
                }
                catch
                {
                }
                WriteClockStamp(now);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts one low-priority background thread, which does not keep the host process alive;
        /// the flag is set before the thread starts so a second call returns early.
        /// </summary>
        public static void StartHeartbeat()
        {
            if (heartbeatRunning)
            {
                return;
            }
            try
            {
                heartbeatRunning = true;
                heartbeatThread = new Thread(HeartbeatLoop)
                {
                    IsBackground = true,
                    Priority = ThreadPriority.Lowest,
                    Name = Messages.fka()
                };
                heartbeatThread.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only clears the flag; the thread exits after its current sleep, up to 40 seconds later,
        /// and is not joined.
        /// </summary>
        public static void StopHeartbeat()
        {
            heartbeatRunning = false;
        }

        /// <summary>
        /// Each round sleeps, queues a lease refresh, re-runs VerifyEnvironment and re-validates
        /// the stored key; for a valid time-limited key a failed clock check latches tamper, while
        /// lifetime keys skip it. All exceptions are swallowed so the loop keeps going until
        /// heartbeatRunning is false.
        /// </summary>
        private static void HeartbeatLoop()
        {
            Random random = new Random();
            while (heartbeatRunning)
            {
                try
                {
                    // Random.Next excludes its upper bound, so each delay is 25,000 to 39,999 ms.
                    Thread.Sleep(random.Next(25000, 40000));
                    if (!heartbeatRunning)
                    {
                        break;
                    }
                    try
                    {
                        QueueLeaseRefresh();
                    }
                    catch
                    {
                    }
                    if (!VerifyEnvironment())
                    {
                        // Also covers the path where VerifyEnvironment's outer catch only cleared
                        // the token without latching tamper.
                        MarkTampered(null);
                        continue;
                    }
                    string text = ReadStoredLicenseKey();
                    if (!string.IsNullOrEmpty(text))
                    {
                        LicenseInfo info = ValidateLicenseKey(text, null);
                        if (info.IsValid && !info.IsLifetime && !CheckClockRollback(out _))
                        {
                            MarkTampered(null);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Removes two fixed substrings, trims and upper-cases with the current culture; null or
        /// empty input returns Messages.fft. Machine ids and key fields are always compared after
        /// this, so values differing only in those substrings, spacing or case compare equal.
        /// </summary>
        public static string NormalizeKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return Messages.fft();
            }
            return key.Replace(Messages.fki(), Messages.fft()).Replace(Messages.fko(), Messages.fft()).Trim()
                .ToUpper();
        }

        /// <summary>
        /// Expects Base64 payload and Base64 signature joined by one separator, after an optional
        /// 6-character prefix and two stripped substrings. The payload is UTF-8 text split on '|'
        /// into a fixed tag, a machine id and an expiry field; its RSA signature is checked with
        /// the embedded public key, then the id must match the current or legacy machine id. Any
        /// malformed input ends with the generic invalid message and a cleared token.
        /// </summary>
        public static LicenseInfo ValidateLicenseKey(string licenseKey, string machineId = null)
        {
            LicenseInfo licenseInfo = new LicenseInfo
            {
                IsValid = false
            };
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                licenseInfo.Message = Messages.fkp();
                return licenseInfo;
            }
            string text = licenseKey.Trim();
            if (text.StartsWith(Messages.fkq(), StringComparison.OrdinalIgnoreCase))
            {
                // Substring(6) relies on the prefix from Messages.fkq being 6 characters long;
                // changing that prefix means changing this count too.
                text = text.Substring(6);
            }
            text = text.Replace(Messages.fhb(), Messages.fft()).Replace(Messages.fhc(), Messages.fft()).Trim();
            if (string.IsNullOrEmpty(machineId))
            {
                machineId = GetMachineId();
            }
            string text2 = NormalizeKey(machineId);
            // The count of 2 splits at the first '|' or '.' only; everything after it goes to the
            // signature part, which must then decode as Base64.
            string[] array = text.Split(new char[2] { '|', '.' }, 2);
            if (array.Length == 2)
            {
                try
                {
                    byte[] array2 = Convert.FromBase64String(array[0]);
                    byte[] rgbSignature = Convert.FromBase64String(array[1]);
                    string[] array3 = Encoding.UTF8.GetString(array2).Split('|');
                    if (array3.Length >= 3 && array3[0] == Messages.fkr())
                    {
                        string text3 = NormalizeKey(array3[1]);
                        string text4 = array3[2].Trim().ToUpper();
                        bool flag = false;
                        using (RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider())
                        {
                            rSACryptoServiceProvider.FromXmlString(Messages.fio());
                            // The hash algorithm name comes from Messages.fks; a bad signature
                            // returns its message without deriving a token.
                            flag = rSACryptoServiceProvider.VerifyData(array2, (object)Messages.fks(), rgbSignature);
                        }
                        if (!flag)
                        {
                            licenseInfo.Message = Messages.fkt();
                            return licenseInfo;
                        }
                        // The legacy id is read only when the current id does not match, so keys
                        // issued against the older id keep working.
                        bool flag2 = string.Equals(text2, text3, StringComparison.OrdinalIgnoreCase);
                        if (!flag2)
                        {
                            string text5 = NormalizeKey(GetLegacyMachineId());
                            if (!string.IsNullOrEmpty(text5) && string.Equals(text5, text3, StringComparison.OrdinalIgnoreCase))
                            {
                                flag2 = true;
                            }
                        }
                        if (!flag2)
                        {
                            licenseInfo.Message = Messages.fku();
                            return licenseInfo;
                        }
                        licenseInfo.MachineId = array3[1];
                        // The token is derived before the expiry check, which is why the expired
                        // and rollback branches below clear it again.
                        DeriveExecutionToken(rgbSignature, text3);
                        // A fixed expiry value marks a lifetime key, which skips the clock check.
                        if (text4 == Messages.fkv())
                        {
                            licenseInfo.IsValid = true;
                            licenseInfo.IsLifetime = true;
                            licenseInfo.Message = Messages.fkw();
                            return licenseInfo;
                        }
                        if (DateTime.TryParseExact(text4, Messages.fkx(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
                        {
                            licenseInfo.ExpirationDate = result;
                            // Compares dates only, so a key stays valid through all of its expiry
                            // day in UTC; example: expiry and today both on the 20th gives 0 days
                            // left and a valid key.
                            if (DateTime.UtcNow.Date <= result.Date)
                            {
                                if (!CheckClockRollback(out var reason))
                                {
                                    ClearExecutionToken();
                                    licenseInfo.IsValid = false;
                                    licenseInfo.Message = reason;
                                    return licenseInfo;
                                }
                                int num = (result.Date - DateTime.UtcNow.Date).Days;
                                licenseInfo.IsValid = true;
                                licenseInfo.IsLifetime = false;
                                licenseInfo.Message = string.Format(Messages.fky(), num, result);
                                return licenseInfo;
                            }
                            ClearExecutionToken();
                            licenseInfo.Message = string.Format(Messages.fkz(), result);
                            return licenseInfo;
                        }
                    }
                }
                catch
                {
                    ClearExecutionToken();
                }
            }
            licenseInfo.Message = Messages.fla();
            ClearExecutionToken();
            return licenseInfo;
        }

        /// <summary>
        /// Returns true when a marker file sits in the add-in directory, or when the directory path
        /// contains either of two fixed substrings; any error returns false. CheckTrial runs no
        /// trial unless this is true.
        /// </summary>
        public static bool IsInRestrictedLocation()
        {
            try
            {
                string text = AssemblyResolver.GetExecutingDirectory();
                if (!string.IsNullOrEmpty(text))
                {
                    if (File.Exists(Path.Combine(text, Messages.flb())))
                    {
                        return true;
                    }
                    DirectoryInfo parent = Directory.GetParent(text);
                    if (parent != null && (File.Exists(Path.Combine(parent.FullName, Messages.flb())) || File.Exists(Path.Combine(parent.FullName, Messages.flc()))) && (text.IndexOf(Messages.fld(), StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf(Messages.fle(), StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        return true;
                    }
                    if (text.IndexOf(Messages.fld(), StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf(Messages.fle(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Base64 HMAC-SHA256, keyed by a fixed prefix plus the normalized id, over a formatted
        /// string of the id, the start time and the id's first 8 characters; Math.Min keeps
        /// Substring in range for ids shorter than 8.
        /// </summary>
        private static string ComputeTrialProof(string machineId, DateTime start)
        {
            try
            {
                string text = NormalizeKey(machineId);
                string msg = string.Format(CultureInfo.InvariantCulture, Messages.flf(), text, start, text.Substring(0, Math.Min(8, text.Length)));
                using HMACSHA256 hMACSHA = new HMACSHA256(Encoding.UTF8.GetBytes(Messages.flg() + text));
                return Convert.ToBase64String(hMACSHA.ComputeHash(Encoding.UTF8.GetBytes(msg)));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads start and proof from four stores: the current-user key, the local-machine key, a
        /// second current-user key holding start and proof joined by '|', and a two-line file under
        /// common application data. The first store with a start supplies start and proof, while
        /// the earliest parseable start from any store is tracked too. With no record a new trial
        /// starts unless earlier use is evident; otherwise the proof, the clock and the 14-day
        /// window are checked.
        /// </summary>
        public static bool CheckTrial(out int daysLeft, out DateTime expiresAt)
        {
            daysLeft = 0;
            expiresAt = DateTime.MinValue;
            if (!IsInRestrictedLocation())
            {
                return false;
            }
            try
            {
                string a = NormalizeKey(GetMachineId());
                DateTime utcNow = DateTime.UtcNow;
                string subKey = null;
                string subKey2 = null;
                // MaxValue means no parseable start has been found yet.
                DateTime dateTime = DateTime.MaxValue;
                try
                {
                    using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Messages.fhk());
                    subKey = registryKey?.GetValue(Messages.flh())?.ToString();
                    subKey2 = registryKey?.GetValue(Messages.fli())?.ToString();
                    if (DateTime.TryParse(subKey, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result) && result < dateTime)
                    {
                        dateTime = result;
                    }
                }
                catch
                {
                }
                try
                {
                    using RegistryKey registryKey2 = Registry.LocalMachine.OpenSubKey(Messages.fhk());
                    string text = registryKey2?.GetValue(Messages.flh())?.ToString();
                    string text2 = registryKey2?.GetValue(Messages.fli())?.ToString();
                    if (string.IsNullOrEmpty(subKey))
                    {
                        subKey = text;
                        subKey2 = text2;
                    }
                    if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result2) && result2 < dateTime)
                    {
                        dateTime = result2;
                    }
                }
                catch
                {
                }
                try
                {
                    using RegistryKey registryKey3 = Registry.CurrentUser.OpenSubKey(Messages.flj());
                    string text3 = registryKey3?.GetValue(Messages.flk())?.ToString();
                    if (!string.IsNullOrEmpty(text3))
                    {
                        string[] array = text3.Split('|');
                        if (array.Length >= 2)
                        {
                            if (string.IsNullOrEmpty(subKey))
                            {
                                subKey = array[0];
                                subKey2 = array[1];
                            }
                            if (DateTime.TryParse(array[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result3) && result3 < dateTime)
                            {
                                dateTime = result3;
                            }
                        }
                    }
                }
                catch
                {
                }
                string text4 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Messages.fll());
                if (File.Exists(text4))
                {
                    try
                    {
                        string[] array2 = File.ReadAllLines(text4);
                        if (array2.Length >= 2)
                        {
                            if (string.IsNullOrEmpty(subKey))
                            {
                                subKey = array2[0].Trim();
                                subKey2 = array2[1].Trim();
                            }
                            if (DateTime.TryParse(array2[0].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result4) && result4 < dateTime)
                            {
                                dateTime = result4;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                if (string.IsNullOrEmpty(subKey))
                {
                    // With no record, earlier use is assumed when a last-seen value exists, a
                    // clock stamp is over 10 minutes old, or the add-in directory was created over
                    // a day ago; then the trial reports expired instead of restarting.
                    bool flag = false;
                    try
                    {
                        if (!string.IsNullOrEmpty(Registry.CurrentUser.OpenSubKey(Messages.fhk())?.GetValue(Messages.fjy())?.ToString()))
                        {
                            flag = true;
                        }
                        if (ReadClockStamp(utcNow, out var result5) && result5 > DateTime.MinValue && result5 < utcNow.AddMinutes(-10.0))
                        {
                            flag = true;
                        }
                        string text5 = AssemblyResolver.GetExecutingDirectory();
                        if (!string.IsNullOrEmpty(text5) && Directory.Exists(text5) && Directory.GetCreationTimeUtc(text5) < utcNow.AddDays(-1.0))
                        {
                            flag = true;
                        }
                    }
                    catch
                    {
                    }
                    if (flag)
                    {
                        daysLeft = 0;
                        // The end date is set one day in the past so callers showing a date see an
                        // expired trial.
                        expiresAt = utcNow.AddDays(-1.0);
                        return false;
                    }
                    // The new start and proof go to all four stores, each in its own try so one
                    // failing store does not stop the others.
                    DateTime dateTime2 = utcNow;
                    string s2 = ComputeTrialProof(a, dateTime2);
                    string s3 = dateTime2.ToString(Messages.fhm(), CultureInfo.InvariantCulture);
                    try
                    {
                        using RegistryKey registryKey4 = Registry.CurrentUser.CreateSubKey(Messages.fhk());
                        registryKey4?.SetValue(Messages.flh(), s3);
                        registryKey4?.SetValue(Messages.fli(), s2);
                    }
                    catch
                    {
                    }
                    try
                    {
                        using RegistryKey registryKey5 = Registry.LocalMachine.CreateSubKey(Messages.fhk());
                        registryKey5?.SetValue(Messages.flh(), s3);
                        registryKey5?.SetValue(Messages.fli(), s2);
                    }
                    catch
                    {
                    }
                    try
                    {
                        using RegistryKey registryKey6 = Registry.CurrentUser.CreateSubKey(Messages.flj());
                        registryKey6?.SetValue(Messages.flk(), s3 + Messages.fhn() + s2);
                    }
                    catch
                    {
                    }
                    try
                    {
                        string directoryName = Path.GetDirectoryName(text4);
                        if (!Directory.Exists(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }
                        File.WriteAllLines(text4, new string[2] { s3, s2 });
                        File.SetAttributes(text4, FileAttributes.Hidden | FileAttributes.System);
                    }
                    catch
                    {
                    }
                    // A fresh trial reports the full 14 days and ends 14 days from now.
                    daysLeft = 14;
                    expiresAt = dateTime2.AddDays(14.0);
                    RecordLastSeen(utcNow);
                    return true;
                }
                if (!DateTime.TryParse(subKey, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result6))
                {
                    return false;
                }
                // The earliest start from any store wins, so a later copy in one store cannot
                // extend the trial.
                if (dateTime != DateTime.MaxValue && dateTime < result6)
                {
                    result6 = dateTime;
                }
                string b = ComputeTrialProof(a, result6);
                // When the proof does not match, a second HMAC with a fixed key and a different
                // format is tried; the trial is rejected only when both fail.
                if (!string.Equals(subKey2, b, StringComparison.Ordinal))
                {
                    string s4 = string.Format(CultureInfo.InvariantCulture, Messages.flm(), a, result6);
                    string b2;
                    using (HMACSHA256 hMACSHA = new HMACSHA256(Encoding.UTF8.GetBytes(Messages.fln())))
                    {
                        b2 = Convert.ToBase64String(hMACSHA.ComputeHash(Encoding.UTF8.GetBytes(s4)));
                    }
                    if (!string.Equals(subKey2, b2, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
                if (!CheckClockRollback(out _))
                {
                    return false;
                }
                double totalDays = (utcNow - result6).TotalDays;
                // A start more than 0.1 days, 2.4 hours, in the future is rejected.
                if (totalDays < -0.1)
                {
                    return false;
                }
                if (totalDays < 14.0)
                {
                    // Example: 3.6 days elapsed gives 14 - 3 = 11 days left; at 13.9 days it gives
                    // 1, and Math.Max keeps at least 1 until day 14.
                    daysLeft = Math.Max(1, 14 - (int)Math.Floor(totalDays));
                    expiresAt = result6.AddDays(14.0);
                    RecordLastSeen(utcNow);
                    return true;
                }
                daysLeft = 0;
                expiresAt = result6.AddDays(14.0);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the full CheckTrial, which can also start a new trial and write its records.
        /// </summary>
        public static bool IsTrialValid()
        {
            return CheckTrial(out var _, out var _);
        }

        /// <summary>
        /// Uses as seed the UTF-8 bytes of a fixed prefix, the start formatted with Messages.flp, a
        /// separator and the normalized id, so the same start always gives the same token on the
        /// same machine.
        /// </summary>
        private static void DeriveTrialToken(string machineId, DateTime start)
        {
            try
            {
                string text = NormalizeKey(machineId);
                string str = start.ToString(Messages.flp(), CultureInfo.InvariantCulture);
                byte[] bytes = Encoding.UTF8.GetBytes(Messages.flo() + str + Messages.fkk() + text);
                DeriveExecutionToken(bytes, text);
            }
            catch
            {
                ClearExecutionToken();
            }
        }

        /// <summary>
        /// Runs the checks in a fixed order: environment, stored key or trial, clock, the
        /// seat-token clock check, the cloud lease, the floating seat, and the token MAC. Each
        /// failure sets LastLicenseCheckFailureReason and, except the last, clears the token; true
        /// means executionToken holds a token that passed ValidateExecutionToken.
        /// </summary>
        public static bool ValidateLicense()
        {
            LastLicenseCheckFailureReason = null;
            try
            {
                if (!VerifyEnvironment())
                {
                    LastLicenseCheckFailureReason = (string.IsNullOrEmpty(tamperReason) ? Messages.flq() : tamperReason);
                    ClearExecutionToken();
                    return false;
                }
                string text = ReadStoredLicenseKey();
                if (string.IsNullOrEmpty(text))
                {
                    // Without a stored key a trial is allowed only in a restricted location;
                    // elsewhere a distinct reason is reported.
                    if (IsInRestrictedLocation())
                    {
                        if (CheckTrial(out var _, out var expiresAt))
                        {
                            // CheckTrial returns the end date, so subtracting 14 days recovers the
                            // start it used and the trial token stays the same across calls.
                            DeriveTrialToken(GetMachineId(), expiresAt.AddDays(-14.0));
                            if (!ValidateExecutionToken(null))
                            {
                                LastLicenseCheckFailureReason = Messages.flr();
                                ClearExecutionToken();
                                return false;
                            }
                            return true;
                        }
                        LastLicenseCheckFailureReason = Messages.fls();
                        ClearExecutionToken();
                        return false;
                    }
                    LastLicenseCheckFailureReason = Messages.flt();
                    ClearExecutionToken();
                    return false;
                }
                LicenseInfo info = ValidateLicenseKey(text, null);
                if (!info.IsValid)
                {
                    // An invalid stored key still falls back to a running trial; if that fails
                    // too, the key's own message is reported.
                    if (IsInRestrictedLocation() && CheckTrial(out var _, out var expiresAt2))
                    {
                        DeriveTrialToken(GetMachineId(), expiresAt2.AddDays(-14.0));
                        if (ValidateExecutionToken(null))
                        {
                            return true;
                        }
                    }
                    LastLicenseCheckFailureReason = info.Message ?? Messages.flu();
                    ClearExecutionToken();
                    return false;
                }
                if (!info.IsLifetime)
                {
                    if (!CheckClockRollback(out var reason))
                    {
                        LastLicenseCheckFailureReason = reason ?? Messages.flv();
                        ClearExecutionToken();
                        return false;
                    }
                }
                else
                {
                    // Lifetime keys skip the clock check but still update the last-seen records.
                    try
                    {
                        RecordLastSeen(DateTime.UtcNow);
                    }
                    catch
                    {
                    }
                }
                // A stored seat token forces a clock check even for lifetime keys.
                if (!string.IsNullOrEmpty(ReadStoredSeatToken()) && !CheckClockRollback(out var reason2))
                {
                    LastLicenseCheckFailureReason = reason2 ?? Messages.flw();
                    ClearExecutionToken();
                    return false;
                }
                // With no seat token IsLeaseCurrent passes, so this fails only for cloud-activated
                // installs whose lease is missing, invalid or expired.
                if (!IsLeaseCurrent())
                {
                    LastLicenseCheckFailureReason = Messages.flx();
                    ClearExecutionToken();
                    return false;
                }
                if (IsFloatingLicense && !AcquireFloatingSeat())
                {
                    LastLicenseCheckFailureReason = floatingSeatMessage ?? Messages.fly();
                    ClearExecutionToken();
                    return false;
                }
                // This failure leaves the token in place; ValidateExecutionToken reads the same
                // fields the earlier steps set.
                if (!ValidateExecutionToken(null))
                {
                    LastLicenseCheckFailureReason = Messages.flz();
                    return false;
                }
                return true;
            }
            catch
            {
                LastLicenseCheckFailureReason = Messages.fma();
                ClearExecutionToken();
                return false;
            }
        }

        /// <summary>
        /// Reads the mode from the 64-bit view of the current-user hive first, then the default
        /// view; null when neither has it.
        /// </summary>
        public static string GetLicenseMode()
        {
            try
            {
                using RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using RegistryKey registryKey2 = registryKey.OpenSubKey(Messages.fhk());
                string text = registryKey2?.GetValue(Messages.fmb())?.ToString();
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }
            catch
            {
            }
            try
            {
                return Registry.CurrentUser.OpenSubKey(Messages.fhk())?.GetValue(Messages.fmb())?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the stored seat count, or 1 when it is missing, unreadable or not an integer;
        /// any parsed integer, 0 or negative included, is returned as is.
        /// </summary>
        public static int GetMaxSeats()
        {
            try
            {
                if (int.TryParse(Registry.CurrentUser.OpenSubKey(Messages.fhk())?.GetValue(Messages.fmc())?.ToString(), out var result))
                {
                    return result;
                }
            }
            catch
            {
            }
            return 1;
        }

        /// <summary>
        /// Non-floating installs pass at once, and a seat granted in the last 12 minutes is reused
        /// without a network call. Otherwise it asks the server with the stored seat token and
        /// machine id; with no response but a current lease it grants offline grace with a notice,
        /// and a refusal stores the server's message and fails.
        /// </summary>
        public static bool AcquireFloatingSeat()
        {
            if (!IsFloatingLicense)
            {
                return true;
            }
            // Example: a seat granted at 10:00 is reused until just before 10:12, when the server
            // is asked again.
            if (seatAcquired && (DateTime.UtcNow - seatAcquiredAt).TotalMinutes < 12.0)
            {
                return true;
            }
            string text = ReadStoredSeatToken();
            string text2 = GetMachineId();
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(text2))
            {
                return false;
            }
            SeatResult result = LicenseClient.AcquireSeat(text, text2, null);
            if (result.Success && result.SeatAcquired)
            {
                seatAcquired = true;
                seatAcquiredAt = DateTime.UtcNow;
                floatingSeatMessage = null;
                return true;
            }
            // ResponseReceived separates a network failure from a refusal; only a network failure
            // may fall back to the lease.
            if (!result.ResponseReceived && IsLeaseCurrent())
            {
                seatAcquired = true;
                seatAcquiredAt = DateTime.UtcNow;
                floatingSeatMessage = Messages.fmd();
                return true;
            }
            seatAcquired = false;
            floatingSeatMessage = result.Message;
            return false;
        }

        /// <summary>
        /// Calls LicenseClient.CheckLicense with the stored seat token and clears seatAcquired only
        /// when that call does not throw; does nothing when no seat is held.
        /// </summary>
        public static void ReleaseFloatingSeat()
        {
            if (IsFloatingLicense && seatAcquired)
            {
                try
                {
                    string seatToken = ReadStoredSeatToken();
                    string text = GetMachineId();
                    LicenseClient.CheckLicense(seatToken, text);
                    seatAcquired = false;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns null while the deactivated marker holds the fixed value, so a deactivated
        /// install reads as unlicensed even if a key copy remains. Otherwise it searches the
        /// current-user key in the 64-bit, default and 32-bit views, then the legacy current-user
        /// key, then the local-machine key, returning the first non-empty value.
        /// </summary>
        public static string ReadStoredLicenseKey()
        {
            try
            {
                try
                {
                    if (Registry.CurrentUser.OpenSubKey(Messages.fhk())?.GetValue(Messages.fme())?.ToString() == Messages.fiy())
                    {
                        return null;
                    }
                }
                catch
                {
                }
                RegistryView[] array = new RegistryView[3]
                {
                    RegistryView.Registry64,
                    RegistryView.Default,
                    RegistryView.Registry32
                };
                foreach (RegistryView regView in array)
                {
                    try
                    {
                        using RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, regView);
                        using RegistryKey registryKey2 = registryKey.OpenSubKey(Messages.fhk());
                        string text = registryKey2?.GetValue(Messages.fmf())?.ToString();
                        if (!string.IsNullOrEmpty(text))
                        {
                            return text;
                        }
                    }
                    catch
                    {
                    }
                }
                foreach (RegistryView regView2 in array)
                {
                    try
                    {
                        using RegistryKey registryKey3 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, regView2);
                        using RegistryKey registryKey4 = registryKey3.OpenSubKey(Messages.fmg());
                        string text2 = registryKey4?.GetValue(Messages.fmf())?.ToString();
                        if (!string.IsNullOrEmpty(text2))
                        {
                            return text2;
                        }
                    }
                    catch
                    {
                    }
                }
                foreach (RegistryView regView3 in array)
                {
                    try
                    {
                        using RegistryKey registryKey5 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView3);
                        using RegistryKey registryKey6 = registryKey5.OpenSubKey(Messages.fhk());
                        string text3 = registryKey6?.GetValue(Messages.fmf())?.ToString();
                        if (!string.IsNullOrEmpty(text3))
                        {
                            return text3;
                        }
                    }
                    catch
                    {
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same two-view read as GetLicenseMode, for the seat token; null means the install has no
        /// cloud activation.
        /// </summary>
        public static string ReadStoredSeatToken()
        {
            try
            {
                using RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using RegistryKey registryKey2 = registryKey.OpenSubKey(Messages.fhk());
                string text = registryKey2?.GetValue(Messages.fmh())?.ToString();
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }
            catch
            {
            }
            try
            {
                return Registry.CurrentUser.OpenSubKey(Messages.fhk())?.GetValue(Messages.fmh())?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the trimmed, upper-cased token to the 64-bit and default current-user views, or
        /// deletes it from both when null or empty; each view is written in its own try.
        /// </summary>
        public static void StoreSeatToken(string seatToken)
        {
            try
            {
                string value = (seatToken ?? Messages.fft()).Trim().ToUpper();
                using RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using RegistryKey registryKey2 = registryKey.CreateSubKey(Messages.fhk());
                if (string.IsNullOrEmpty(value))
                {
                    registryKey2?.DeleteValue(Messages.fmh(), false);
                }
                else
                {
                    registryKey2?.SetValue(Messages.fmh(), value);
                }
            }
            catch
            {
            }
            try
            {
                using RegistryKey registryKey3 = Registry.CurrentUser.CreateSubKey(Messages.fhk());
                if (string.IsNullOrEmpty(seatToken))
                {
                    registryKey3?.DeleteValue(Messages.fmh(), false);
                }
                else
                {
                    registryKey3?.SetValue(Messages.fmh(), seatToken.Trim().ToUpper());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing without a seat token; under leaseLock it refuses while a refresh runs or
        /// within 24 hours of the last start, then queues the work. A response saying invalid
        /// deactivates the license, a valid one saves the new signed lease and reacquires a
        /// floating seat, and a failed request changes nothing, with the 24-hour wait still
        /// applying.
        /// </summary>
        public static void QueueLeaseRefresh()
        {
            // Read once before queuing and captured by the worker, so the worker uses the token as
            // it was when the refresh was queued.
            string storedKey = ReadStoredSeatToken();
            if (string.IsNullOrEmpty(storedKey))
            {
                return;
            }
            lock (leaseLock)
            {
                if (leaseRefreshRunning || (DateTime.UtcNow - lastLeaseRefresh) < LeaseRefreshInterval)
                {
                    return;
                }
                leaseRefreshRunning = true;
                lastLeaseRefresh = DateTime.UtcNow;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string machineId = GetMachineId();
                    LeaseResult leaseResult = LicenseClient.CheckLease(storedKey, machineId);
                    if (leaseResult.Success)
                    {
                        if (!leaseResult.IsValid)
                        {
                            DeactivateLicense();
                        }
                        else
                        {
                            ActivateLease(leaseResult.SignedLease, storedKey);
                            if (string.Equals(leaseResult.LicenseMode, Messages.fhi(), StringComparison.OrdinalIgnoreCase))
                            {
                                AcquireFloatingSeat();
                            }
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    lock (leaseLock)
                    {
                        leaseRefreshRunning = false;
                    }
                }
            });
        }

        /// <summary>
        /// No seat token means no cloud activation, which passes; otherwise the saved lease must
        /// pass TryValidateLease for this machine and token and not be past its expiry.
        /// </summary>
        private static bool IsLeaseCurrent()
        {
            string text = ReadStoredSeatToken();
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }
            string signedLease = null;
            try
            {
                signedLease = Registry.CurrentUser.OpenSubKey(Messages.fhk())?.GetValue(Messages.fmi())?.ToString();
            }
            catch
            {
            }
            if (!TryValidateLease(signedLease, text, GetMachineId(), out var expiresAt))
            {
                return false;
            }
            return DateTime.UtcNow <= expiresAt;
        }

        /// <summary>
        /// Saves the lease only after it validates against the seat token and this machine, and
        /// writes it to the default current-user view only.
        /// </summary>
        public static bool ActivateLease(string signedLease, string seatToken)
        {
            if (!TryValidateLease(signedLease, seatToken, GetMachineId(), out _))
            {
                return false;
            }
            try
            {
                using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Messages.fhk());
                registryKey?.SetValue(Messages.fmi(), signedLease.Trim(), RegistryValueKind.String);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A lease is Base64 payload and signature joined by '.'; the payload must carry a valid
        /// RSA signature from the embedded key and split into exactly five '|' fields: fixed tag,
        /// machine id, SHA-256 hex of the seat token, issue time and expiry time. It must last more
        /// than zero and at most 14 days, be issued no more than 5 minutes ahead of now, and not be
        /// expired.
        /// </summary>
        private static bool TryValidateLease(string signedLease, string seatToken, string machineId, out DateTime expiresAt)
        {
            expiresAt = DateTime.MinValue;
            try
            {
                if (string.IsNullOrWhiteSpace(signedLease) || string.IsNullOrWhiteSpace(seatToken) || string.IsNullOrWhiteSpace(machineId))
                {
                    return false;
                }
                string[] array = signedLease.Trim().Split('.');
                if (array.Length != 2)
                {
                    return false;
                }
                byte[] array2 = Convert.FromBase64String(array[0]);
                byte[] rgbSignature = Convert.FromBase64String(array[1]);
                string text = Encoding.UTF8.GetString(array2);
                using (RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider())
                {
                    rSACryptoServiceProvider.FromXmlString(Messages.fio());
                    if (!rSACryptoServiceProvider.VerifyData(array2, (object)Messages.fks(), rgbSignature))
                    {
                        return false;
                    }
                }
                string[] array3 = text.Split('|');
                if (array3.Length != 5 || array3[0] != Messages.fmj())
                {
                    return false;
                }
                if (!string.Equals(NormalizeKey(array3[1]), NormalizeKey(machineId), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                using (SHA256 sHA = SHA256.Create())
                {
                    // The hex hash is compared case-insensitively with the third field, so the
                    // lease binds to one seat token without containing it.
                    byte[] array4 = sHA.ComputeHash(Encoding.UTF8.GetBytes(seatToken.Trim().ToUpperInvariant()));
                    StringBuilder stringBuilder = new StringBuilder(array4.Length * 2);
                    foreach (byte b in array4)
                    {
                        stringBuilder.Append(b.ToString(Messages.fjo(), CultureInfo.InvariantCulture));
                    }
                    if (!string.Equals(stringBuilder.ToString(), array3[2], StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                if (!DateTime.TryParseExact(array3[3], Messages.fmk(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var issuedAt) || !DateTime.TryParseExact(array3[4], Messages.fmk(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expiresAt))
                {
                    return false;
                }
                TimeSpan timeSpan = expiresAt - issuedAt;
                // Example: issued on the 1st at 00:00 and expiring on the 15th at 00:00 is exactly
                // 14 days and passes; one second longer fails.
                if (timeSpan <= TimeSpan.Zero || timeSpan > TimeSpan.FromDays(14.0))
                {
                    return false;
                }
                return issuedAt <= DateTime.UtcNow.AddMinutes(5.0) && DateTime.UtcNow <= expiresAt;
            }
            catch
            {
                expiresAt = DateTime.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Refuses a key that does not validate on this machine, or a seat token whose lease does
        /// not validate. It then writes the key, the seat token and lease or their removal, and
        /// mode with seat count to both current-user views and the 64-bit local-machine view, each
        /// best effort; it clears the deactivated marker, the tamper latch and its record, and
        /// records the time.
        /// </summary>
        public static bool SaveActivation(string licenseKey, string seatToken = null, string licenseMode = null, int maxSeats = 0, string signedLease = null)
        {
            try
            {
                if (!ValidateLicenseKey(licenseKey, null).IsValid)
                {
                    return false;
                }
                // Without a seat token the lease is not checked, and the stored seat token and
                // lease are deleted below.
                if (!string.IsNullOrWhiteSpace(seatToken) && !TryValidateLease(signedLease, seatToken, GetMachineId(), out var _))
                {
                    return false;
                }
                string value = licenseKey.Trim();
                try
                {
                    using RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                    using RegistryKey registryKey2 = registryKey.CreateSubKey(Messages.fhk());
                    registryKey2?.DeleteValue(Messages.fme(), false);
                    registryKey2?.SetValue(Messages.fmf(), value);
                    if (!string.IsNullOrEmpty(seatToken))
                    {
                        registryKey2?.SetValue(Messages.fmh(), seatToken.Trim().ToUpper());
                        registryKey2?.SetValue(Messages.fmi(), signedLease.Trim(), RegistryValueKind.String);
                    }
                    else
                    {
                        registryKey2?.DeleteValue(Messages.fmh(), false);
                        registryKey2?.DeleteValue(Messages.fmi(), false);
                    }
                    // Mode and seat count are written only when a mode is given; otherwise earlier
                    // values stay.
                    if (!string.IsNullOrEmpty(licenseMode))
                    {
                        registryKey2?.SetValue(Messages.fmb(), licenseMode.ToLowerInvariant());
                        registryKey2?.SetValue(Messages.fmc(), maxSeats.ToString());
                    }
                }
                catch
                {
                }
                try
                {
                    using RegistryKey registryKey3 = Registry.CurrentUser.CreateSubKey(Messages.fhk());
                    registryKey3?.DeleteValue(Messages.fme(), false);
                    registryKey3?.SetValue(Messages.fmf(), value);
                    if (!string.IsNullOrEmpty(seatToken))
                    {
                        registryKey3?.SetValue(Messages.fmh(), seatToken.Trim().ToUpper());
                        registryKey3?.SetValue(Messages.fmi(), signedLease.Trim(), RegistryValueKind.String);
                    }
                    else
                    {
                        registryKey3?.DeleteValue(Messages.fmh(), false);
                        registryKey3?.DeleteValue(Messages.fmi(), false);
                    }
                    if (!string.IsNullOrEmpty(licenseMode))
                    {
                        registryKey3?.SetValue(Messages.fmb(), licenseMode.ToLowerInvariant());
                        registryKey3?.SetValue(Messages.fmc(), maxSeats.ToString());
                    }
                }
                catch
                {
                }
                try
                {
                    using RegistryKey registryKey4 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    using RegistryKey registryKey5 = registryKey4.CreateSubKey(Messages.fhk());
                    registryKey5?.SetValue(Messages.fmf(), value);
                    if (!string.IsNullOrEmpty(licenseMode))
                    {
                        registryKey5?.SetValue(Messages.fmb(), licenseMode.ToLowerInvariant());
                        registryKey5?.SetValue(Messages.fmc(), maxSeats.ToString());
                    }
                }
                catch
                {
                }
                // The only place the tamper latch is reset.
                tamperDetected = false;
                tamperReason = null;
                try
                {
                    using RegistryKey registryKey6 = Registry.CurrentUser.CreateSubKey(Messages.fhk());
                    registryKey6?.DeleteValue(Messages.fhl(), false);
                }
                catch
                {
                }
                try
                {
                    RecordLastSeen(DateTime.UtcNow);
                }
                catch
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the token and releases any floating seat first, while the seat token is still
        /// stored for ReleaseFloatingSeat to read. It then sets the deactivated marker, which makes
        /// ReadStoredLicenseKey return null, and deletes activation values from both current-user
        /// views, the legacy current-user key, and both paths in all three local-machine views;
        /// trial records stay.
        /// </summary>
        public static bool DeactivateLicense()
        {
            try
            {
                ClearExecutionToken();
                ReleaseFloatingSeat();
                try
                {
                    using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Messages.fhk());
                    registryKey?.SetValue(Messages.fme(), Messages.fiy());
                    registryKey?.DeleteValue(Messages.fmf(), false);
                    registryKey?.DeleteValue(Messages.fmh(), false);
                    registryKey?.DeleteValue(Messages.fmi(), false);
                    registryKey?.DeleteValue(Messages.fmb(), false);
                    registryKey?.DeleteValue(Messages.fmc(), false);
                }
                catch
                {
                }
                try
                {
                    using RegistryKey registryKey2 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                    using RegistryKey registryKey3 = registryKey2.CreateSubKey(Messages.fhk());
                    registryKey3?.SetValue(Messages.fme(), Messages.fiy());
                    registryKey3?.DeleteValue(Messages.fmf(), false);
                    registryKey3?.DeleteValue(Messages.fmh(), false);
                    registryKey3?.DeleteValue(Messages.fmi(), false);
                    registryKey3?.DeleteValue(Messages.fmb(), false);
                    registryKey3?.DeleteValue(Messages.fmc(), false);
                }
                catch
                {
                }
                try
                {
                    using RegistryKey registryKey4 = Registry.CurrentUser.OpenSubKey(Messages.fmg(), writable: true);
                    registryKey4?.DeleteValue(Messages.fmf(), false);
                }
                catch
                {
                }
                string[] array = new string[2]
                {
                    Messages.fhk(),
                    Messages.fmg()
                };
                RegistryView[] array2 = new RegistryView[3]
                {
                    RegistryView.Registry64,
                    RegistryView.Registry32,
                    RegistryView.Default
                };
                // Local-machine writes usually need administrator rights, so each view and path
                // pair has its own try and a denied one does not stop the rest.
                foreach (RegistryView regView in array2)
                {
                    foreach (string name in array)
                    {
                        try
                        {
                            using RegistryKey registryKey5 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView);
                            using RegistryKey registryKey6 = registryKey5.OpenSubKey(name, writable: true);
                            registryKey6?.DeleteValue(Messages.fmf(), false);
                            registryKey6?.DeleteValue(Messages.fmh(), false);
                            registryKey6?.DeleteValue(Messages.fmb(), false);
                            registryKey6?.DeleteValue(Messages.fmc(), false);
                        }
                        catch
                        {
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
